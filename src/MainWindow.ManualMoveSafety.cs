/*
 * Decides whether a manually moved piece, together with its butterfly move group, may stay where
 * it is, and rebuilds collision marks after a move or a global edit. Segment helpers sort
 * near-parallel contacts near segment ends from plain touches. The gate methods first collect the
 * group with GetButterflyMoveGroup. They then narrow the neighbours with inflated world bounds or
 * a CollisionSpatialGrid and run pair tests plus an optional placement buffer, returning on the
 * first failure. The refresh methods clear HasCollision, record failing pairs through
 * MarkCollisionVisualAuthorityPair873, and then derive the flags from
 * _collisionVisualAuthorityPieces855, so that set must be filled before the final flag pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        // PATCH 843: separate near-parallel geometry overlap from real contour intersections.
        private bool HasManualEndpointProtectedPenetration(Point a1, Point a2, Point b1, Point b2, double lenA, double lenB, double tol, double segTol)
        {
            // Gets the gap between the two segments. A gap larger than the combined edge tolerance
            // means the segments are apart, so the pair is never reported.
            double d = SegmentToSegmentDistanceNoIntersect(a1, a2, b1, b2);
            double geometryTolerance = GetManualEdgeProtectionTolerance(tol, segTol);
            if (d > geometryTolerance)
                return false;

            // Only near-parallel pairs go further. An angle difference in degrees above
            // DuplicatePieceOffsetMm rejects the pair, so segments that clearly cross are left to
            // the other tests.
            if (SegmentAngleDifferenceDeg(a1, a2, b1, b2) > DuplicatePieceOffsetMm)
                return false;

            // When the helper yields no intersection parameters, the pair is treated as no
            // penetration.
            if (!TryGetSegmentIntersectionParameters(a1, a2, b1, b2, out double rawT, out double rawU))
                return false;

            // Both parameters must lie on their segments within a slack of 0.006, so t must fall
            // in [-0.006, 1.006]. For example, rawT = 1.004 passes and is clamped to 1.0 below,
            // while rawT = 1.01 rejects the pair.
            double bounds = 0.006;
            bool tInRange = rawT >= -bounds && rawT <= 1.0 + bounds;
            bool uInRange = rawU >= -bounds && rawU <= 1.0 + bounds;
            if (!tInRange || !uInRange)
                return false;

            // Clamping to [0, 1] keeps the end distances computed further down non-negative and no
            // longer than the segment.
            double t = Math.Max(0.0, Math.Min(1.0, rawT));
            double u = Math.Max(0.0, Math.Min(1.0, rawU));

            // Do not protect touching/corner matches in the middle of one of the two
            // segments. Example: a row-end touching a previous row in the middle.
            if ((t > 0.08 && t < 0.92) || (u > 0.08 && u < 0.92))
                return false;

            // PATCH 837: contacts right at the segment endpoints are plain touches,
            // not penetrations.
            double nearestAnyPointDistance = Math.Min(
                Math.Min(Dist(a1, b1), Dist(a1, b2)),
                Math.Min(Dist(a2, b1), Dist(a2, b2)));
            // If any endpoint of A lies within the true-touch tolerance of any endpoint of B, the
            // contact is a corner touch and is not reported.
            double trueEndpointTouch = GetTrueEndpointTouchTolerance(tol);
            if (nearestAnyPointDistance <= trueEndpointTouch)
                return false;

            // Measures the distance along each segment from the contact to its nearer end. For
            // example, t = 0.05 on a segment of length 100 gives min(5, 95) = 5. The pair is a
            // penetration when either end distance is within the protected endpoint distance.
            double endFractionA = Math.Min(t * lenA, (1.0 - t) * lenA);
            double endFractionB = Math.Min(u * lenB, (1.0 - u) * lenB);
            double protectedEnd = GetProtectedEndpointDistance(tol);

            return endFractionA <= protectedEnd || endFractionB <= protectedEnd;
        }

        /// <summary>
        /// Returns the parameter along s1–s2 of the projection of whichever of o1, o2 lies closer
        /// to that segment. Example: with s1=(0,0), s2=(10,0), o1=(3,2) projects to t=0.3 at
        /// distance 2, and o2=(12,1) projects to t=1.0 (clamped from 1.2) at distance about 2.24,
        /// so 0.3 is returned.
        /// </summary>
        private double ClosestParameterAgainstSegment(Point s1, Point s2, Point o1, Point o2)
        {
            double bestT = 0.0;
            double bestD = double.PositiveInfinity;

            // Updates the captured bestT and bestD. Because the comparison is strict, o1 wins a
            // tie since it is considered first. A segment of squared length 1e-8 or less skips
            // both points, which leaves bestT at 0.
            void ConsiderProjectedParameter(Point p)
            {
                double sx = s2.X - s1.X;
                double sy = s2.Y - s1.Y;
                double denom = sx * sx + sy * sy;
                if (denom <= 1e-8) return;

                double t = ((p.X - s1.X) * sx + (p.Y - s1.Y) * sy) / denom;
                t = Math.Max(0.0, Math.Min(1.0, t));

                Point projected = new Point(s1.X + sx * t, s1.Y + sy * t);
                double d = Dist(projected, p);

                if (d < bestD)
                {
                    bestD = d;
                    bestT = t;
                }
            }

            // Project the near-parallel wing corners onto the penetrated wing. This
            // detects the side of the contact even when the infinite-line intersection
            // happens far outside the finite segment because the lines are near-parallel.
            ConsiderProjectedParameter(o1);
            ConsiderProjectedParameter(o2);

            return Math.Max(0.0, Math.Min(1.0, bestT));
        }

        /// <summary>
        /// Strict area test: returns true when the piece's world bounds stick out past the
        /// placement rectangle by more than 0.002 on any side. An empty area or empty piece bounds
        /// count as inside.
        /// </summary>
        private bool PieceOutsidePlacementAreaManualStrict(IsoPiece piece)
        {
            Rect area = GetPlacementAreaRect();
            if (area.IsEmpty) return false;
            Rect r = GetPieceWorldBounds(piece);
            if (r.IsEmpty) return false;

            // With this slack, a piece whose Left is area.Left - 0.001 is still inside, but one at
            // area.Left - 0.003 is outside.
            double epsilon = 0.002;
            return r.Left < area.Left - epsilon || r.Right > area.Right + epsilon || r.Top < area.Top - epsilon || r.Bottom > area.Bottom + epsilon;
        }

        /// <summary>
        /// Returns true as soon as one group piece fails the strict area test. An empty group
        /// returns false.
        /// </summary>
        private bool MovingButterflyGroupOutsidePlacementAreaManualStrict(IsoPiece selected)
        {
            foreach (IsoPiece p in GetButterflyMoveGroup(selected))
                if (PieceOutsidePlacementAreaManualStrict(p))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns false on the first problem it finds. Returns true only when every group piece
        /// passes against every caller-supplied candidate that is close enough. Candidates in the
        /// group itself or in the same butterfly pair are skipped.
        /// </summary>
        private bool CanManualMoveCurrentPositionFast852(IsoPiece selected, IReadOnlyCollection<IsoPiece> candidates)
        {
            // PATCH 852: quick gate. Before asking the expensive slide ray
            // if the selected piece can be dropped in the current position, dimostriamo che
            // posizione corrente non e' gia' oltre limite.
            if (_doc == null || selected == null) return false;

            // The cheap bounds-against-area test runs before any pair geometry.
            if (MovingButterflyGroupOutsidePlacementAreaManualStrict(selected))
                return false;

            // Nulls are removed and duplicates collapsed. An empty group cannot be placed, so it
            // returns false.
            List<IsoPiece> group = GetButterflyMoveGroup(selected).Where(p => p != null).Distinct().ToList();
            if (group.Count == 0) return false;

            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);
            double buffer = GetManualPlacementBufferMm();
            double collisionTol = GetCollisionTolerance(0.05, 0.8);
            double collisionSegTol = GetCollisionSegmentTolerance(0.28);
            // Prefilter margin: at least 2, growing with the buffer and four times the larger
            // tolerance. For example, buffer 1 with tolerances 0.3 and 0.28 gives max(2, 1 + 1.2)
            // = 2.2.
            double fastQueryPadding = Math.Max(2.0, buffer + Math.Max(collisionTol, collisionSegTol) * 4.0);

            foreach (IsoPiece selectedPiece in group)
            {
                // The inward buffer from the area edges is only enforced when the buffer exceeds
                // 0.001.
                if (buffer > 0.001 && PieceOutsidePlacementAreaWithBuffer(selectedPiece, buffer))
                    return false;

                Rect selectedBounds = ComputePieceBoundsWorld(selectedPiece);
                // A group piece with empty bounds is skipped entirely, so it never blocks the
                // placement.
                if (selectedBounds.IsEmpty) continue;

                Rect queryBounds = selectedBounds;
                queryBounds.Inflate(fastQueryPadding, fastQueryPadding);

                foreach (IsoPiece other in candidates)
                {
                    if (other == null || groupSet.Contains(other) || AreSameButterflyPair(selectedPiece, other)) continue;

                    Rect otherBounds = ComputePieceBoundsWorld(other);
                    if (otherBounds.IsEmpty) continue;

                    Rect otherQuery = otherBounds;
                    otherQuery.Inflate(fastQueryPadding, fastQueryPadding);
                    // Both boxes are inflated, so pieces up to twice the margin apart still reach
                    // the exact tests. Pieces farther apart are skipped.
                    if (!queryBounds.IntersectsWith(otherQuery)) continue;

                    // Any single hard pair test rejects the position. The || short-circuits at the
                    // first test that returns true.
                    if (HasManualHardPairProblem825(selectedPiece, other) ||
                        HasFinalHardAreaOverlap(selectedPiece, other, 0.01) ||
                        HasSignedPenetrationOverlap(selectedPiece, other, 0.01) ||
                        HasManualStrictEdgePenetrationOverlap(selectedPiece, other) ||
                        HasManualNearParallelHardOverlap843(selectedPiece, other) ||
                        HasManualSegmentInsideFillPenetration842(selectedPiece, other))
                        return false;

                    if (buffer > 0.001)
                    {
                        // An infinite or MaxValue distance counts as not measured and is ignored.
                        // The 0.0001 slack lets a distance equal to the buffer pass: with buffer
                        // 2, a distance of 1.9999 passes and 1.9998 rejects.
                        var bufferDist = GetMinimumNestingProfileDistanceInfo(selectedPiece, other);
                        if (!double.IsInfinity(bufferDist.Distance) && bufferDist.Distance != double.MaxValue && bufferDist.Distance < buffer - 0.0001)
                            return false;
                    }

                    // Against a candidate made of several large material blocks, the selected
                    // piece is rejected when it lies mostly inside one of those blocks.
                    if (HasMultipleLargeBlocks(other))
                    {
                        double tol = GetCollisionTolerance(0.01, 0.5);
                        if (PieceMostlyInsideMaterialBlock(selectedPiece, other, tol))
                            return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Collects the pieces that could meet the group during a shift of maxDistanceMm along
        /// (dirX, dirY). The window is the union of each piece's bounds before and after the full
        /// shift, inflated by padding. Example: bounds (0,0,10,10), direction (1,0) and distance 50
        /// give a union of (0,0,60,10) before inflation.
        /// </summary>
        private List<IsoPiece> BuildManualMovementCandidates852(IsoPiece selected, double dirX, double dirY, double maxDistanceMm)
        {
            List<IsoPiece> result = new List<IsoPiece>();
            if (_doc == null || selected == null) return result;

            List<IsoPiece> group = GetButterflyMoveGroup(selected).Where(p => p != null).Distinct().ToList();
            if (group.Count == 0) return result;
            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);

            double buffer = GetManualPlacementBufferMm();
            double collisionTol = GetCollisionTolerance(0.05, 0.8);
            double collisionSegTol = GetCollisionSegmentTolerance(0.28);
            // The padding never drops below 8, even when the buffer and tolerances are small.
            double padding = Math.Max(8.0, buffer + Math.Max(collisionTol, collisionSegTol) * 8.0 + 2.0);

            Rect movementWindow = Rect.Empty;
            foreach (IsoPiece p in group)
            {
                Rect r = ComputePieceBoundsWorld(p);
                if (r.IsEmpty) continue;
                Rect shifted = r;
                shifted.Offset(dirX * maxDistanceMm, dirY * maxDistanceMm);
                Rect union = r;
                union.Union(shifted);
                if (movementWindow.IsEmpty) movementWindow = union;
                else movementWindow.Union(union);
            }

            // If every group piece has empty bounds, the window stays empty, and the test below
            // then accepts every non-group, off-shelf piece.
            if (!movementWindow.IsEmpty)
                movementWindow.Inflate(padding, padding);

            foreach (IsoPiece other in _doc.Pieces)
            {
                if (other == null || groupSet.Contains(other) || _parkingShelfPieces.Contains(other)) continue;
                Rect otherBounds = ComputePieceBoundsWorld(other);
                if (otherBounds.IsEmpty) continue;
                Rect otherQuery = otherBounds;
                otherQuery.Inflate(padding, padding);
                if (movementWindow.IsEmpty || movementWindow.IntersectsWith(otherQuery))
                    result.Add(other);
            }

            return result;
        }
        /// <summary>
        /// Combined hard gate. It returns true if any group piece leaves the area strictly or any
        /// pair test reports a problem. The area test and the pair gate run first, and the
        /// remaining tests short-circuit in order.
        /// </summary>
        private bool MovingButterflyGroupHasManualHardProblem(IsoPiece selected)
        {
            if (MovingButterflyGroupOutsidePlacementAreaManualStrict(selected))
                return true;

            if (MovingButterflyGroupHasManualHardPairProblem844(selected))
                return true;

            return MovingButterflyGroupHasRealProblem(selected) ||
                   MovingButterflyGroupHasFinalHardAreaProblem(selected) ||
                   MovingButterflyGroupHasSignedPenetrationProblem(selected) ||
                   MovingButterflyGroupHasManualStrictEdgePenetrationProblem(selected) ||
                   MovingButterflyGroupHasManualNearParallelHardOverlap843(selected) ||
                   MovingButterflyGroupHasManualSegmentInsideFillProblem842(selected);
        }

        /// <summary>
        /// Compares each moving piece with nearby off-shelf document pieces outside its butterfly
        /// pair. Nearby means the two boxes are each inflated by max(2, 4 × the larger tolerance)
        /// and overlap. It logs and returns on the first pair that HasManualHardPairProblem825
        /// rejects.
        /// </summary>
        private bool MovingButterflyGroupHasManualHardPairProblem844(IsoPiece selected)
        {
            // PATCH 844: last hard fence before refreshing selected piece.
            // It checks every piece of the moving butterfly group against the nearby
            // pieces of the document.
            if (_doc == null || selected == null) return false;

            List<IsoPiece> moving = GetButterflyMoveGroup(selected).Where(p => p != null).Distinct().ToList();
            if (moving.Count == 0) return false;

            HashSet<IsoPiece> movingSet = new HashSet<IsoPiece>(moving);
            double tol = GetCollisionTolerance(0.05, 0.8);
            double segTol = GetCollisionSegmentTolerance(0.28);
            double padding = Math.Max(2.0, Math.Max(tol, segTol) * 4.0);

            foreach (IsoPiece a in moving)
            {
                Rect ar = ComputePieceBoundsWorld(a);
                if (ar.IsEmpty) continue;
                Rect q = ar;
                q.Inflate(padding, padding);

                foreach (IsoPiece b in _doc.Pieces)
                {
                    if (b == null || movingSet.Contains(b) || _parkingShelfPieces.Contains(b) || AreSameButterflyPair(a, b)) continue;
                    Rect br = ComputePieceBoundsWorld(b);
                    if (br.IsEmpty) continue;
                    Rect q2 = br;
                    q2.Inflate(padding, padding);
                    if (!q.IntersectsWith(q2)) continue;

                    if (HasManualHardPairProblem825(a, b))
                    {
                        // Records the offending pair in the collision diagnostics before
                        // returning.
                        CollisionDiagLog("MANUAL-HARD-PAIR-GATE-844", a, -1, default(Point), default(Point), b, -1, default(Point), default(Point), tol, segTol);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Has no bounds prefilter: every group piece is tested against every other off-shelf
        /// document piece, returning true on the first HasFinalHardAreaOverlap at 0.01.
        /// </summary>
        private bool MovingButterflyGroupHasFinalHardAreaProblem(IsoPiece selected)
        {
            if (_doc == null || selected == null) return false;

            List<IsoPiece> group = GetButterflyMoveGroup(selected);
            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);

            foreach (IsoPiece gp in group)
            {
                foreach (IsoPiece other in _doc.Pieces)
                {
                    if (other == null || groupSet.Contains(other) || _parkingShelfPieces.Contains(other) || AreSameButterflyPair(gp, other)) continue;
                    if (HasFinalHardAreaOverlap(gp, other, 0.01)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the full hard gate first. The exact profile-distance buffer is added only when
        /// the configured buffer exceeds 0.001.
        /// </summary>
        private bool MovingButterflyGroupHasSlideGuardProblem(IsoPiece selected)
        {
            // PATCH 845: STRICT baseline.
            if (MovingButterflyGroupHasManualHardProblem(selected))
                return true;

            double buffer = GetManualPlacementBufferMm();
            if (buffer <= 0.001)
                return false;

            return MovingButterflyGroupViolatesExactManualBuffer(selected, buffer);
        }

        /// <summary>
        /// Buffer gate with a caller-chosen buffer. The area-edge buffer is checked first, then
        /// nearness with PiecesTooCloseForNestingBuffer against grid neighbours.
        /// </summary>
        private bool MovingButterflyGroupViolatesCustomBuffer(IsoPiece selected, double buffer)
        {
            if (_doc == null || selected == null) return false;
            if (buffer <= 0.001) return false;

            List<IsoPiece> group = GetButterflyMoveGroup(selected);
            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);

            // The grid holds only non-group, off-shelf pieces, so each query result is a neighbour
            // candidate. The buffer serves as both the cell size and the query margin.
            CollisionSpatialGrid bufferGrid = new CollisionSpatialGrid(buffer);
            foreach (IsoPiece p in _doc.Pieces)
            {
                if (groupSet.Contains(p) || _parkingShelfPieces.Contains(p)) continue;
                bufferGrid.Insert(p, ComputePieceBoundsWorld(p));
            }

            foreach (IsoPiece gp in group)
            {
                if (PieceOutsidePlacementAreaWithBuffer(gp, buffer)) return true;

                Rect gr = ComputePieceBoundsWorld(gp);
                foreach (IsoPiece other in bufferGrid.Query(gr, buffer))
                {
                    if (ReferenceEquals(gp, other) || groupSet.Contains(other) || AreSameButterflyPair(gp, other)) continue;
                    if (PiecesTooCloseForNestingBuffer(gp, other, buffer, false)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Measures profile-to-profile distance instead of a nearness flag. The grid and the query
        /// use buffer + 0.5, so pieces slightly beyond the buffer are still measured against it
        /// with the 0.0001 slack.
        /// </summary>
        private bool MovingButterflyGroupViolatesExactManualBuffer(IsoPiece selected, double buffer)
        {
            if (_doc == null || selected == null) return false;
            if (buffer <= 0.001) return false;

            List<IsoPiece> group = GetButterflyMoveGroup(selected);
            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);

            CollisionSpatialGrid grid = new CollisionSpatialGrid(buffer + 0.5);
            foreach (IsoPiece p in _doc.Pieces)
            {
                if (p == null || groupSet.Contains(p) || _parkingShelfPieces.Contains(p)) continue;
                grid.Insert(p, ComputePieceBoundsWorld(p));
            }

            foreach (IsoPiece gp in group)
            {
                if (PieceOutsidePlacementAreaWithBuffer(gp, buffer)) return true;

                Rect gr = ComputePieceBoundsWorld(gp);
                foreach (IsoPiece other in grid.Query(gr, buffer + 0.5))
                {
                    if (other == null || ReferenceEquals(gp, other) || groupSet.Contains(other) || AreSameButterflyPair(gp, other)) continue;
                    NestingDistanceInfo di = GetMinimumNestingProfileDistanceInfo(gp, other);
                    if (!double.IsInfinity(di.Distance) && di.Distance != double.MaxValue && di.Distance < buffer - 0.0001)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collision refresh after a move. It drops authority pairs that involve the moved pieces
        /// and keeps the rest. It then tests the moved pieces against a grid of static pieces,
        /// records failing pairs, and finally sets every HasCollision from the authority piece set.
        /// </summary>
        private void UpdateCollisionsAfterManualMove(IsoPiece selected)
        {
            if (_doc == null || selected == null) return;

            List<IsoPiece> movedGroup = GetButterflyMoveGroup(selected)
                .Where(p => p != null)
                .Distinct()
                .ToList();

            if (movedGroup.Count == 0) return;

            using (UseCollisionBoundsOperationCache893())
            {
                Stopwatch cvmPerf = StartCollisionPerformanceDiagnostic897(out long cvmCandidateTicks, out long cvmContainsTicks);
                int cvmCandidateQueries = 0;
                int cvmCandidateConsidered = 0;

                // Diagnostics are reset before any new pairs are recorded, so the counters cover
                // only this refresh.
                ResetCollisionDiagnostics(true, true);

                // Removing the moved group's old pairs first means that only contacts found at the
                // new position survive. The preserved count is read after the removal.
                int removedStaleOutside = RemoveCollisionVisualAuthorityPairsForPieces859(movedGroup);
                int preservedAuthorityPairs = _collisionVisualAuthorityPairs859.Count;
                int localStrictAdded = 0;

                // PATCH 877/878/884: performance fix.
                // invece di interrogare ogni pezzo del dataset contro tutta la lista,
                // costruiamo una griglia locale solo con i pezzi non in movimento.
                foreach (IsoPiece p in _doc.Pieces)
                    p.HasCollision = false;

                // Only static, off-shelf pieces go into the grid, and the same tolerance serves as
                // cell size and query margin.
                var movedSetForLocalVisual = new HashSet<IsoPiece>(movedGroup);
                double visualCandidateTol = GetCollisionTolerance(0.5, 0.5);
                var localCandidateGrid = new CollisionSpatialGrid(visualCandidateTol);

                foreach (IsoPiece b in _doc.Pieces)
                {
                    if (b == null || movedSetForLocalVisual.Contains(b) || _parkingShelfPieces.Contains(b)) continue;
                    localCandidateGrid.Insert(b, ComputePieceBoundsWorld(b));
                }

                bool movedGroupOutsidePersistent = false;
                foreach (IsoPiece a in movedGroup)
                {
                    if (PieceOutsidePlacementAreaManualStrict(a))
                        movedGroupOutsidePersistent = true;

                    Rect aBounds = ComputePieceBoundsWorld(a);
                    foreach (IsoPiece b in localCandidateGrid.Query(aBounds, visualCandidateTol))
                    {
                        if (b == null || movedSetForLocalVisual.Contains(b) || AreSameButterflyPair(a, b))
                            continue;

                        cvmCandidateQueries++;
                        cvmCandidateConsidered++;

                        // The visual hard test runs first. Only a clean pair is then checked
                        // against the placement buffer, and a buffer violation also counts as bad.
                        bool visualBad = HasManualVisualHardPairProblem854(a, b);

                        if (!visualBad)
                        {
                            double bufferCheck = GetManualPlacementBufferMm();
                            if (bufferCheck > 0.001)
                            {
                                double violationMm;
                                visualBad = TryGetManualBufferViolation825(a, b, bufferCheck, out violationMm);
                            }
                        }

                        // A failing pair is recorded as an authority pair, and the whole moved
                        // group is flagged for the authority set.
                        if (visualBad)
                        {
                            MarkCollisionVisualAuthorityPair873(a, b, "strict-refresh");
                            localStrictAdded++;
                            movedGroupOutsidePersistent = true;
                        }
                    }
                }

                // PATCH 873: i pezzi del gruppo mosso restano marcati quando il gruppo
                // e' fuori dall'area o in collisione.
                if (movedGroupOutsidePersistent)
                {
                    // Either a strict area violation by one piece or a single bad pair marks every
                    // piece of the moved group.
                    foreach (IsoPiece p in movedGroup)
                        _collisionVisualAuthorityPieces855.Add(p);
                }

                // The final flags come only from the authority set, which overrides the earlier
                // clearing for every document piece.
                foreach (IsoPiece p in _doc.Pieces)
                    p.HasCollision = _collisionVisualAuthorityPieces855.Contains(p);

                if (preservedAuthorityPairs > 0 || localStrictAdded > 0 || removedStaleOutside > 0)
                    Log($"PATCH 890 MANUAL MOVE OVERLAY: coppie-preservate={preservedAuthorityPairs}, coppie-locali={localStrictAdded}, fuori-materasso-persistenti={removedStaleOutside}, pezzi-marcati={_collisionVisualAuthorityPieces855.Count}, overlay=preserve-existing+strict-refresh+all-outside-persistent.");

                LogCollisionPerformance897("manual-move", cvmPerf, cvmCandidateTicks, cvmContainsTicks, cvmCandidateQueries, cvmCandidateConsidered);
            }
        }

        /// <summary>
        /// Global refresh. Each off-shelf piece is queried against the grid before it is inserted,
        /// so each unordered pair is tested once. Afterwards the outside-area authority is restored
        /// and merged into the flags.
        /// </summary>
        private void UpdateAllCollisions()
        {
            if (_doc == null) return;

            using (UseCollisionBoundsOperationCache893())
            {
                Stopwatch updatePerf = StartCollisionPerformanceDiagnostic897(out long updateCandidateTicks, out long updateContainsTicks);
                int updateCandidateQueries = 0;
                int updateCandidateConsidered = 0;

                ResetCollisionStateForRefresh("PATCH1029-update-all", false);

                foreach (IsoPiece p in _doc.Pieces)
                    p.HasCollision = false;

                double updateCandidateTol = GetCollisionTolerance(0.5, 0.5);
                CollisionSpatialGrid updateGrid = new CollisionSpatialGrid(updateCandidateTol);

                foreach (IsoPiece a in _doc.Pieces.Where(p => !_parkingShelfPieces.Contains(p)))
                {
                    Rect aBounds = ComputePieceBoundsWorld(a);

                    // The grid holds only earlier pieces. For pieces A, B and C, A sees none, B
                    // sees A, and C sees A and B, giving three pair tests in all.
                    foreach (IsoPiece b in updateGrid.Query(aBounds, updateCandidateTol))
                    {
                        if (AreSameButterflyPair(a, b)) continue;
                        updateCandidateQueries++;
                        updateCandidateConsidered++;

                        // PATCH 854: refresh globale dopo split/edit. Stessa regola della
                        // finestra manuale: i pezzi si toccano, non si invadono nei traversi.
                        if (HasManualVisualHardPairProblem854(a, b))
                        {
                            a.HasCollision = true;
                            b.HasCollision = true;
                            MarkCollisionVisualAuthorityPair873(a, b, "global-refresh");
                        }
                    }

                    // Inserting after the query keeps a piece from ever being paired with itself.
                    updateGrid.Insert(a, aBounds);
                }

                // PATCH 890 GLOBAL SNAPSHOT OVERLAY: dopo un refresh globale reinseriamo
                // ogni pezzo persistentemente fuori dal materasso in
                // _collisionVisualAuthorityPieces855.
                int restoredOutsideUpdate = RestoreOutsidePlacementVisualAuthority890();
                // The OR keeps the flags set by failing pairs and adds every piece in the
                // authority set.
                foreach (IsoPiece p in _doc.Pieces)
                    p.HasCollision = p.HasCollision || _collisionVisualAuthorityPieces855.Contains(p);

                if (restoredOutsideUpdate > 0)
                    Log($"PATCH 890 GLOBAL COLLISION OVERLAY: fuori-materasso-persistenti={restoredOutsideUpdate}, pezzi-marcati={_collisionVisualAuthorityPieces855.Count}.");

                LogCollisionPerformance897("global-refresh", updatePerf, updateCandidateTicks, updateContainsTicks, updateCandidateQueries, updateCandidateConsidered);
            }
        }

        /// <summary>
        /// Plain overlap test: returns true on the first PiecesOverlap between a group piece and a
        /// nearby off-shelf piece outside the group and its butterfly pair. A null selection yields
        /// an empty group and returns false.
        /// </summary>
        private bool MovingButterflyGroupHasCollision(IsoPiece selected)
        {
            if (_doc == null) return false;

            List<IsoPiece> movedGroup = GetButterflyMoveGroup(selected);
            HashSet<IsoPiece> movedSet = new HashSet<IsoPiece>(movedGroup);
            double tol = GetCollisionTolerance(0.5, 0.5);
            CollisionSpatialGrid grid = new CollisionSpatialGrid(tol);
            foreach (IsoPiece p in _doc.Pieces)
            {
                if (movedSet.Contains(p) || _parkingShelfPieces.Contains(p)) continue;
                grid.Insert(p, ComputePieceBoundsWorld(p));
            }
            foreach (IsoPiece a in movedGroup)
            {
                Rect ar = ComputePieceBoundsWorld(a);
                foreach (IsoPiece b in grid.Query(ar, tol))
                {
                    if (!ReferenceEquals(a, b) && !movedSet.Contains(b) && !AreSameButterflyPair(a, b) && PiecesOverlap(a, b)) return true;
                }
            }
            return false;
        }

        private double GetManualPlacementBufferMm()
        {
            // A negative setting is clamped to 0, and missing settings also give 0.
            return Math.Max(0.0, _settings?.ManualPlacementBufferMm ?? 0.0);
        }

        /// <summary>
        /// Inward buffer test: returns true when the bounds come closer than bufferMm to any area
        /// edge. Example: with area Left 0 and buffer 2, a piece Left of 1.5 violates. A zero
        /// buffer, an empty area or empty bounds return false.
        /// </summary>
        private bool PieceOutsidePlacementAreaWithBuffer(IsoPiece piece, double bufferMm)
        {
            if (bufferMm <= 0.0) return false;
            Rect area = GetPlacementAreaRect();
            if (area.IsEmpty) return false;
            Rect r = GetPieceWorldBounds(piece);
            if (r.IsEmpty) return false;
            return r.Left < area.Left + bufferMm || r.Right > area.Right - bufferMm || r.Top < area.Top + bufferMm || r.Bottom > area.Bottom - bufferMm;
        }

        /// <summary>
        /// Same steps as MovingButterflyGroupViolatesCustomBuffer, but the buffer is read from the
        /// settings.
        /// </summary>
        private bool MovingButterflyGroupViolatesManualBuffer(IsoPiece selected)
        {
            if (_doc == null || selected == null) return false;
            double buffer = GetManualPlacementBufferMm();
            if (buffer <= 0.001) return false;

            List<IsoPiece> group = GetButterflyMoveGroup(selected);
            HashSet<IsoPiece> groupSet = new HashSet<IsoPiece>(group);

            CollisionSpatialGrid bufferGrid = new CollisionSpatialGrid(buffer);
            foreach (IsoPiece p in _doc.Pieces)
            {
                if (groupSet.Contains(p) || _parkingShelfPieces.Contains(p)) continue;
                bufferGrid.Insert(p, ComputePieceBoundsWorld(p));
            }

            foreach (IsoPiece gp in group)
            {
                if (PieceOutsidePlacementAreaWithBuffer(gp, buffer)) return true;
                Rect gr = ComputePieceBoundsWorld(gp);
                foreach (IsoPiece other in bufferGrid.Query(gr, buffer))
                {
                    if (ReferenceEquals(gp, other) || groupSet.Contains(other) || AreSameButterflyPair(gp, other)) continue;
                    if (PiecesTooCloseForNestingBuffer(gp, other, buffer, false)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When pair locking is on and the piece is a butterfly split with a non-blank group id,
        /// returns every butterfly-split document piece sharing that id. Otherwise returns only the
        /// piece itself.
        /// </summary>
        private List<IsoPiece> GetButterflyMoveGroup(IsoPiece piece)
        {
            if (_doc == null || piece == null) return new List<IsoPiece>();
            if (_settings.LockButterflyPairsMoveTogether && piece.IsButterflySplit && !string.IsNullOrWhiteSpace(piece.ButterflyGroupId))
                return _doc.Pieces.Where(p => p.IsButterflySplit && p.ButterflyGroupId == piece.ButterflyGroupId).ToList();
            return new List<IsoPiece> { piece };
        }

        /// <summary>
        /// Probes a throw gesture by converting both screen points to world coordinates and
        /// ignoring drags shorter than 2. It then shifts the group 40 along the unit direction and
        /// tests overlap. Example: a world drag of (30,40) has length 50, so the direction is
        /// (0.6,0.8) and the trial shift is (24,32).
        /// </summary>
        private bool PredictThrowCollision()
        {
            if (_throwPiece == null) return false;
            Point aScreen = _throwStartScreen, bScreen = _throwCurrentScreen;
            Point a = ScreenToWorld(aScreen), b = ScreenToWorld(bScreen);
            Vector d = b - a;
            if (d.Length < 2.0) return false;
            d.Normalize();
            double step = 40.0;
            double oldX = _throwPiece.OffsetX, oldY = _throwPiece.OffsetY;
            MovePieceWithButterflyPair(_throwPiece, d.X * step, d.Y * step);
            bool hit = MovingButterflyGroupHasCollision(_throwPiece);
            // Offsets are restored before returning, so the probe leaves the pieces where they
            // were.
            RestoreButterflyMove(_throwPiece, oldX, oldY);
            return hit;
        }

        private bool PieceInsideSplitComposite(IsoPiece moved, IsoPiece composite)
        {
            // A piece is never inside itself, and only composites with multiple large blocks are
            // checked.
            if (moved == null || composite == null || ReferenceEquals(moved, composite)) return false;
            if (!HasMultipleLargeBlocks(composite)) return false;
            double tol = GetCollisionTolerance(0.01, 0.5);
            return PieceMostlyInsideMaterialBlock(moved, composite, tol);
        }

        private bool PieceMostlyInsideMaterialBlock(IsoPiece moved, IsoPiece composite, double tol)
        {
            // Sample points are the material test points with NaN entries removed. Without any
            // such points the method returns false before the bounding-box points are added.
            var pts = GetPieceWorldMaterialTestPoints(moved).Where(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y)).ToList();
            if (pts.Count == 0) return false;
            Rect r = ComputePieceBoundsWorld(moved);
            if (!r.IsEmpty)
            {
                pts.Add(new Point(r.Left + r.Width / 2.0, r.Top + r.Height / 2.0));
                pts.Add(new Point(r.Left, r.Top)); pts.Add(new Point(r.Right, r.Top)); pts.Add(new Point(r.Right, r.Bottom)); pts.Add(new Point(r.Left, r.Bottom));
            }
            foreach (var contour in GetMaterialContourBlocks(composite))
            {
                int inside = 0;
                foreach (var p in pts)
                    if (IsPointInsidePolygon(p, contour) && DistancePointToContourBlock(p, contour) > tol) inside++;
                // A block counts as containing the piece when at least max(3, ceil(0.7 × n))
                // samples lie inside it and more than tol from its edge. For example, 5 material
                // points plus 5 box points give n = 10, so 7 are needed.
                if (inside >= Math.Max(3, (int)Math.Ceiling(pts.Count * 0.70))) return true;
            }
            return false;
        }
        // PATCH 825: measure manual placements against the configured safety buffer.
        private double GetManualSafetyDiagnosticBufferMm825()
        {
            // Returns the same clamped setting value as GetManualPlacementBufferMm.
            return Math.Max(0.0, _settings?.ManualPlacementBufferMm ?? 0.0);
        }

        /// <summary>
        /// Delegates to HasAuthoritativeManualVisualOverlap856, so both the manual refresh and the
        /// global refresh use the same pair rule.
        /// </summary>
        private bool HasManualVisualHardPairProblem854(IsoPiece a, IsoPiece b)
        {
            // PATCH 854: fonte unica anche durante refresh globale e split.
            return HasAuthoritativeManualVisualOverlap856(a, b);
        }
    }
}
