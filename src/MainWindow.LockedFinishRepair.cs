/*
 * Repairs a nesting layout in which the used strip length is measured along X from the placement
 * area's origin, always working on the shared `_doc` and `_parkingShelfPieces`. A candidate-point
 * search places one piece among fixed pieces under a soft length limit and keeps the best-scoring
 * pose. A repair pass takes parked or outside pieces, moves them off the area, and re-places them
 * largest first, first in existing holes and then by a timed grid scan. It keeps the result only
 * if hard validation passes and the length got shorter; otherwise it rolls back the document
 * snapshot and the shelf. A separate pass lifts the rightmost unlocked pieces and tries to
 * reinsert them further left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;
using System.Text.Json;
using System.Windows.Controls;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Tries every allowed angle at each candidate top-left point and keeps the lowest-scoring
        /// pose that stays in the area, respects the soft length limit, is not gated as blocked,
        /// and is valid against every fixed piece. On success the piece is left at that pose and
        /// failReason is "ok". On failure the piece is restored and failReason says why.
        /// relaxInsideWaste942 adds inner-corner candidates, raises the candidate budget, gates
        /// only against locked pieces and drops the occupied-area test.
        /// </summary>
        private bool TryPlaceLockedFinishPiece908(
            IsoPiece piece,
            List<IsoPiece> fixedPieces,
            NestingOptions options,
            double buffer,
            double softUsedLengthLimit,
            out string failReason,
            bool relaxInsideWaste942 = false)
        {
            // Default reason, so that the early null return reports "no-candidate".
            failReason = "no-candidate";

            if (_doc == null || piece == null)
            {
                return false;
            }

            // Every trial and every exit restores from this one snapshot, so rotations and moves
            // never compound across trials.
            var original = CapturePieceNestSnapshot(piece);
            // Candidates start inset by the buffer (origin 0, buffer 3 gives a first point of
            // (3,3)), while the bounds check below uses the raw origin and un-inset right and
            // bottom edges.
            double originX = _doc.PlacementArea.OriginX + Math.Max(0.0, options.BufferMm);
            double originY = _doc.PlacementArea.OriginY + Math.Max(0.0, options.BufferMm);
            double placementRight = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm;
            double placementBottom = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;

            var candidatePoints = new List<Point>();
            candidatePoints.Add(new Point(originX, originY));

            foreach (var fixedPiece in fixedPieces.Where(p => p != null && !p.Bounds.IsEmpty))
            {
                // Each fixed piece adds eight points: beside it on the right and on the left (the
                // left ones offset by the piece width), below it, above it, and flush with its
                // edges. For fixed bounds Left 100, Right 200, Top 0 and a 40 mm wide piece with
                // buffer 2, the points include (202,0), (58,0), (160,0) and (100,Bottom+2). These
                // offsets use the buffer parameter, not options.BufferMm.
                var fb = fixedPiece.Bounds;
                candidatePoints.Add(new Point(fb.Right + buffer, fb.Top));
                candidatePoints.Add(new Point(fb.Right + buffer, fb.Bottom + buffer));
                candidatePoints.Add(new Point(fb.Left - piece.Bounds.Width - buffer, fb.Top));
                candidatePoints.Add(new Point(fb.Left - piece.Bounds.Width - buffer, fb.Bottom + buffer));
                candidatePoints.Add(new Point(fb.Right - piece.Bounds.Width, fb.Top));
                candidatePoints.Add(new Point(fb.Left, fb.Bottom + buffer));
                candidatePoints.Add(new Point(fb.Right + buffer, fb.Bottom - piece.Bounds.Height));
                candidatePoints.Add(new Point(fb.Left, fb.Top - piece.Bounds.Height - buffer));
            }

            candidatePoints.AddRange(BuildSkylineCandidatePoints(fixedPieces, buffer));

            // Relaxed mode adds points flush with the rightmost fixed edge at the top and bottom
            // of the area. It also adds inner corners aligned inside up to
            // MaxCollisionDebugOverlayItems fixed rectangles, all clamped to the origin. Such
            // points can fall inside occupied rectangles, which is why the gate set narrows below.
            if (relaxInsideWaste942 && fixedPieces.Count > 0 && !piece.Bounds.IsEmpty)
            {
                double maxFixedRightForFinish = fixedPieces.Max(p => p.Bounds.Right);
                candidatePoints.Add(new Point(Math.Max(originX, maxFixedRightForFinish - piece.Bounds.Width), originY));
                candidatePoints.Add(new Point(Math.Max(originX, maxFixedRightForFinish - piece.Bounds.Width), Math.Max(originY, placementBottom - piece.Bounds.Height)));

                foreach (var fixedBounds in fixedPieces
                    .Where(p => p != null && !p.Bounds.IsEmpty)
                    .Select(p => p.Bounds)
                    .Take(MaxCollisionDebugOverlayItems))
                {
                    candidatePoints.Add(new Point(Math.Max(originX, fixedBounds.Right - piece.Bounds.Width), fixedBounds.Top));
                    candidatePoints.Add(new Point(Math.Max(originX, fixedBounds.Right - piece.Bounds.Width), Math.Max(originY, fixedBounds.Bottom - piece.Bounds.Height)));
                    candidatePoints.Add(new Point(Math.Max(originX, fixedBounds.Left), Math.Max(originY, fixedBounds.Bottom - piece.Bounds.Height)));
                    candidatePoints.Add(new Point(Math.Max(originX, fixedBounds.Left), fixedBounds.Top));
                }
            }

            // True only when at least one fixed piece is locked, the document holds 32 or more
            // unlocked pieces, and the preseed option is off. It restricts the gate set to locked
            // pieces and skips the occupied-area test.
            bool preferTopLeftLockedFinish = fixedPieces.Any(p => p != null && p.Locked)
                && (_doc?.Pieces?.Count(p => p != null && !p.Locked) ?? 0) >= 32
                && !_autoNestUsePreseedPlacedPieces;
            var lockedOccupiedGateFixedPieces = preferTopLeftLockedFinish || relaxInsideWaste942
                ? fixedPieces.Where(p => p != null && p.Locked).ToList()
                : fixedPieces;
            var internalObstacleRects = BuildInternalNestingObstacleRects901(lockedOccupiedGateFixedPieces, buffer);
            var allowedAngles = GetAllowedNestAngles(options).ToList();
            // The rightmost fixed edge, or originX when there are no fixed pieces. It is the
            // baseline used both for ranking candidates and for measuring the used length.
            double currentUsedLengthBase = fixedPieces.Count == 0
                ? originX
                : fixedPieces.Max(p => p.Bounds.Right);

            bool found = false;
            double best = double.MaxValue;
            double bestX = originX;
            double bestY = originY;
            double bestAngle = 0.0;
            int prunedInside = 0;

            // The candidate budget grows with the number of fixed pieces: 20 fixed pieces allow
            // 760 points normally and 1300 in relaxed mode.
            int maxCandidatesToTest = relaxInsideWaste942
                ? (fixedPieces.Count >= 24 ? 1800 : fixedPieces.Count >= 16 ? 1300 : 900)
                : (fixedPieces.Count >= 24 ? 980 : fixedPieces.Count >= 16 ? 760 : 520);

            // Rounding to 0.01 mm lets near-duplicate points collapse in Distinct. Points are
            // ranked by the used right they would produce, using the unrotated width. With a
            // baseline of 500 and a piece 80 mm wide, X=300 ranks as 500 and X=450 as 530, so 300
            // is tried first.
            foreach (var candidate in candidatePoints
                .Select(p => new Point(Math.Round(p.X, 2), Math.Round(p.Y, 2)))
                .Where(p => p.X >= originX && p.Y >= originY)
                .Distinct()
                .OrderBy(p => Math.Max(currentUsedLengthBase, p.X + piece.Bounds.Width))
                .ThenBy(p => p.X)
                .ThenBy(p => p.Y)
                .Take(maxCandidatesToTest))
            {
                foreach (double angle in allowedAngles)
                {
                    // The time check runs before every trial. On expiry the method returns
                    // "timeout" even if a valid best pose was already found.
                    if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                    {
                        RestorePieceNestSnapshot(piece, original);
                        failReason = "timeout";
                        return false;
                    }

                    // Restoring before rotating makes every angle start from the original pose.
                    RestorePieceNestSnapshot(piece, original);
                    RotatePieceForNesting(piece, angle);
                    MovePieceLeftTopTo(piece, candidate.X, candidate.Y);

                    if (piece.Bounds.Left < _doc.PlacementArea.OriginX
                        || piece.Bounds.Top < _doc.PlacementArea.OriginY
                        || piece.Bounds.Right > placementRight
                        || piece.Bounds.Bottom > placementBottom)
                    {
                        continue;
                    }

                    // Measured from the raw OriginX. With baseline 500, origin 0 and the piece's
                    // right edge at 620, the used length is 620, which a soft limit of 600
                    // rejects.
                    double newUsedLength = Math.Max(currentUsedLengthBase, piece.Bounds.Right) - _doc.PlacementArea.OriginX;
                    if (newUsedLength > softUsedLengthLimit)
                    {
                        continue;
                    }

                    // Counts only trials that passed the area and length checks.
                    _lockedOccupiedGateGenerated909++;

                    // Relaxed mode applies only the deep-block and inside-locked-solid tests.
                    // Normal mode adds the occupied-area test unless the top-left preference is
                    // active.
                    bool blocked = relaxInsideWaste942
                        ? IsInternalNestingCandidateDeepBlocked901(piece.Bounds, internalObstacleRects)
                            || IsInternalNestingCandidateInsideLockedSolid910(piece, lockedOccupiedGateFixedPieces, buffer)
                        : IsInternalNestingCandidateDeepBlocked901(piece.Bounds, internalObstacleRects)
                            || IsInternalNestingCandidateInsideLockedSolid910(piece, lockedOccupiedGateFixedPieces, buffer)
                            || (!preferTopLeftLockedFinish && IsInternalNestingCandidateInsideOccupiedArea909(piece, fixedPieces, buffer));

                    if (blocked)
                    {
                        // Feeds the pruned count into the failure reason text.
                        prunedInside++;
                        _lockedOccupiedGateInsidePruned909++;
                        continue;
                    }

                    // The hard test uses options.BufferMm clamped at zero and stops at the first
                    // fixed piece that makes the pose invalid.
                    bool overlaps = false;
                    foreach (var other in fixedPieces)
                    {
                        if (other == null || ReferenceEquals(other, piece))
                        {
                            continue;
                        }

                        _lockedOccupiedGateHardTested909++;
                        if (IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false))
                        {
                            overlaps = true;
                            break;
                        }
                    }

                    if (overlaps)
                    {
                        continue;
                    }

                    // Lower scores are better.
                    double score = CalculateNestingPlacementScore(
                        piece,
                        fixedPieces,
                        currentUsedLengthBase,
                        originX,
                        originY,
                        placementRight,
                        placementBottom,
                        angle,
                        Math.Max(0.0, options.BufferMm));

                    // Penalità per le collocazioni vicine al limite di lunghezza morbido.
                    if (newUsedLength > softUsedLengthLimit - 50.0)
                    {
                        // Inside the last 50 mm before the soft limit the penalty grows linearly.
                        // With limit 600 and a used length of 560, (560-550)*250000 = 2,500,000 is
                        // added.
                        score += (newUsedLength - (softUsedLengthLimit - 50.0)) * 250000.0;
                    }

                    // Strict less-than keeps the first pose reached on ties, which follows
                    // candidate order and then angle order.
                    if (score < best)
                    {
                        best = score;
                        bestX = candidate.X;
                        bestY = candidate.Y;
                        bestAngle = angle;
                        found = true;
                    }
                }
            }

            if (!found)
            {
                RestorePieceNestSnapshot(piece, original);
                if (relaxInsideWaste942)
                {
                    failReason = prunedInside > 0 ? $"no-relaxed-candidate(pruned-locked={prunedInside})" : "no-relaxed-candidate";
                }
                else
                {
                    failReason = prunedInside > 0 ? $"no-free-candidate(pruned-inside={prunedInside})" : "no-free-candidate";
                }
                return false;
            }

            // Replays the winning pose from the snapshot, because the piece currently sits at the
            // last pose tried.
            RestorePieceNestSnapshot(piece, original);
            RotatePieceForNesting(piece, bestAngle);
            MovePieceLeftTopTo(piece, bestX, bestY);
            failReason = "ok";
            return true;
        }

        /// <summary>
        /// Gathers parked pieces and pieces outside the area, then places them one by one. Returns
        /// true only when every piece lands, hard validation is clean, the shelf is empty, and the
        /// used length is more than 0.5 mm shorter than bestLength. Every rejection after this
        /// setup restores the document snapshot and rebuilds the shelf from its copy.
        /// </summary>
        private bool TryRepairShortIncompleteAlternative(NestingOptions options, double bestLength)
        {
            if (_doc == null)
            {
                return false;
            }

            double buffer = Math.Max(0.0, options.BufferMm);
            // Both the snapshot and the shelf copy are taken before anything moves, so each
            // rollback reproduces the starting state.
            var snapshot = CaptureNestDocumentSnapshot();
            var previousParking = _parkingShelfPieces.ToList();
            // Distinct drops duplicate shelf entries. Outside pieces are appended only when they
            // are not already listed.
            var repairPieces = _parkingShelfPieces
                .Where(p => p != null)
                .Distinct()
                .ToList();

            foreach (var piece in _doc.Pieces)
            {
                if (PieceOutsidePlacementArea(piece) && !repairPieces.Contains(piece))
                {
                    repairPieces.Add(piece);
                }
            }

            // A document of 22 or more pieces allows 8 repair pieces. Six repair pieces on a
            // 20-piece document exceed the limit of 5 and are skipped.
            int maxRepairCount = 5;
            if (_doc?.Pieces != null && _doc.Pieces.Count >= 22)
            {
                maxRepairCount = 8;
            }

            // An empty repair list also returns false, before anything has changed.
            if (repairPieces.Count == 0 || repairPieces.Count > maxRepairCount)
            {
                int countForLog = repairPieces.Count;
                int maxForLog = maxRepairCount;
                // Values are copied into locals so the deferred log lambda does not read state
                // that changes later.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log($"Nesting repair: saltato, troppi pezzi da riparare={countForLog}, soglia={maxForLog}.");
                }), DispatcherPriority.Background);
                return false;
            }

            string repairNamesForLog = string.Join(", ", repairPieces.Select(p => p.Name));
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    Log("Nesting repair DEBUG: pezzi da riparare=" + repairNamesForLog);
                }));
            }), DispatcherPriority.Background);
            // The average is taken over all non-null document pieces, not only the repair pieces.
            // An average of 10000 rejects any repair piece above 11500, or any piece with a long
            // side over 650.
            double avgRepairArea = _doc.Pieces.Where(p => p != null).Average(PieceArea);

            var tooLargeRepairPieces = repairPieces
                .Where(p => PieceArea(p) > avgRepairArea * 1.15 || LongSide(p) > 650.0)
                .ToList();
            if (tooLargeRepairPieces.Count > 0)
            {
                string tooLargeNames = string.Join(", ", tooLargeRepairPieces.Select(p => p.Name));
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Log("Nesting repair: saltato, contiene pezzi grandi=" + tooLargeNames);
                    }));
                }), DispatcherPriority.Background);
                RestoreNestDocumentSnapshot(snapshot);
                _parkingShelfPieces.Clear();
                foreach (var old in previousParking) _parkingShelfPieces.Add(old);
                return false;
            }

            // Each repair piece leaves the shelf and is parked 1000 mm past the right edge. Pieces
            // still waiting their turn therefore count as outside and stay out of the fixed sets.
            foreach (var piece in repairPieces)
            {
                if (_parkingShelfPieces.Contains(piece))
                {
                    _parkingShelfPieces.Remove(piece);
                }

                MovePieceLeftTopTo(piece,
                    _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1000.0,
                    _doc.PlacementArea.OriginY + 1000.0);
            }

            // Larger pieces are placed first, with ties broken by the longer side.
            repairPieces = repairPieces
                .OrderByDescending(PieceArea)
                .ThenByDescending(LongSide)
                .ToList();

            foreach (var piece in repairPieces)
            {
                // The fixed set holds every other piece that is off the shelf and inside the area,
                // so pieces repaired earlier count as obstacles.
                var fixedPieces = _doc.Pieces.Where(p => !ReferenceEquals(p, piece) && !_parkingShelfPieces.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
                double currentRight = GetCurrentNestUsedRight();
                // The right limit is the larger of the current used right plus the piece width
                // plus DuplicatePieceOffsetMm, and 5 mm short of bestLength from the origin.
                double placementRight = Math.Max(currentRight + piece.Bounds.Width + DuplicatePieceOffsetMm,
                    _doc.PlacementArea.OriginX + bestLength - 5.0);
                double placementBottom = buffer + 0.8;

                bool ok = TryPlacePieceInExistingHoles(
                    piece,
                    fixedPieces,
                    options,
                    placementBottom,
                    placementRight,
                    piece.Bounds.Right,
                    piece.Bounds.Left,
                    false);

                if (!ok)
                {
                    // The grid fallback is bounded by bestLength rather than the hole-filler's
                    // limits.
                    ok = TryRepairPlacePieceByGrid(piece, options, bestLength);
                }

                // All or nothing: one failed piece, colliding or outside, rolls back the whole
                // repair.
                if (!ok || PieceHasAnyCollision(piece) || PieceOutsidePlacementArea(piece))
                {
                    string failedNameForLog = piece.Name;
                    bool failedPlacedForLog = ok;
                    bool failedCollisionForLog = PieceHasAnyCollision(piece);
                    bool failedOutsideForLog = PieceOutsidePlacementArea(piece);

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            Log($"Nesting repair DEBUG: fallito pezzo={failedNameForLog}, placed={failedPlacedForLog}, collisione={failedCollisionForLog}, fuori={failedOutsideForLog}");
                        }));
                    }), DispatcherPriority.Background);

                    RestoreNestDocumentSnapshot(snapshot);
                    _parkingShelfPieces.Clear();
                    foreach (var old in previousParking) _parkingShelfPieces.Add(old);
                    return false;
                }
            }

            // Recomputes collisions and validation over the whole layout once all repair pieces
            // are placed.
            UpdateAllCollisions();
            var validation = UpdateFinalNestingProblemFlags(false, false);
            double newLength = GetCurrentNestUsedLength();
            int hardCollisionPairs = 0;

            // Checks every unordered pair once with the final hard buffer, so n pieces give
            // n(n-1)/2 tests.
            for (int i = 0; i < _doc.Pieces.Count; i++)
            {
                for (int j = i + 1; j < _doc.Pieces.Count; j++)
                {
                    var a = _doc.Pieces[i];
                    var b = _doc.Pieces[j];

                    // I pezzi identici accoppiati a farfalla possono talvolta compenetrarsi di poco come gemelli intenzionali.
                    // Anche nel repair parziale la validazione hard finale li ignora.
                    if (AreSameButterflyPair(a, b))
                    {
                        continue;
                    }

                    if (PiecesOverlapWithBuffer(a, b, GetFinalHardValidationBufferMm()))
                    {
                        hardCollisionPairs++;
                        base.Dispatcher.Invoke(new Action(() =>
                        {
                            Log("Nesting VALIDAZIONE: collisione reale " + a.Name + "/" + b.Name);
                        }));
                    }
                }
            }

            // Requires zero pairwise hard collisions, zero validation collision pairs and zero
            // outside pieces.
            bool hardValid = hardCollisionPairs == 0 && validation.CollisionPairs.Count == 0 && validation.OutsidePieces.Count == 0;

            // With bestLength 1200, a new length of 1199.6 is rejected and 1199.4 is accepted.
            if (hardValid && _parkingShelfPieces.Count == 0 && newLength < bestLength - 0.5)
            {
                return true;
            }

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (hardValid)
                {
                    Log($"Nesting repair: valido ma non migliore della best corrente, lunghezza={newLength:F0}.");
                }
                else
                {
                    Log($"Nesting repair: scartato da validazione hard, collisioniHard={hardCollisionPairs}, collisioni={validation.CollisionPairs.Count}, fuori={validation.OutsidePieces.Count}, lunghezza={newLength:F0}.");
                }
            }), DispatcherPriority.Background);

            RestoreNestDocumentSnapshot(snapshot);
            _parkingShelfPieces.Clear();
            foreach (var old in previousParking) _parkingShelfPieces.Add(old);
            return false;
        }

        /// <summary>
        /// Scans rows from the area origin, with x limited so the piece stays within bestLength and
        /// y covering the full area height. Three passes use a decreasing step, and the first
        /// position that is inside the area and clear of collisions wins, with no scoring. An
        /// 8-second wall-clock deadline spans all passes. On failure the piece is restored to its
        /// entry pose.
        /// </summary>
        private bool TryRepairPlacePieceByGrid(IsoPiece piece, NestingOptions options, double bestLength)
        {
            if (_doc == null || piece == null)
            {
                return false;
            }

            DateTime repairGridDeadline = DateTime.Now.AddSeconds(8.0);

            double left = _doc.PlacementArea.OriginX;
            double top = _doc.PlacementArea.OriginY;
            // With bestLength 1000 and a piece 120 mm wide, x runs to origin+880. A piece wider
            // than bestLength or taller than the area fails at once.
            double maxX = _doc.PlacementArea.OriginX + bestLength - piece.Bounds.Width;
            double maxY = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm - piece.Bounds.Height;

            if (maxX < left || maxY < top)
            {
                return false;
            }

            var snapshot = CapturePieceNestSnapshot(piece);
            // BufferMm 2 gives steps of 36, 18 and 12. BufferMm 0 gives 25, 12 and 8.
            double[] steps = new[]
            {
                // Grid molto più grosso del padding: evita di rieseguire centinaia di test geometrici.
                Math.Max(25.0, options.BufferMm * 18.0),
                Math.Max(12.0, options.BufferMm * 9.0),
                Math.Max(8.0, options.BufferMm * 6.0)
            };

            foreach (double step in steps)
            {
                // Within max(150, 12% of bestLength) of maxX the x step shrinks to max(2, 35% of
                // the step). With bestLength 1000 and step 36, the last 150 mm advance 12.6 at a
                // time.
                double coarseLoopStep = Math.Max(150.0, bestLength * 0.12);

                for (double y = top; y <= maxY; y += step)
                {
                    // After the deadline every remaining loop breaks at its first check, so the
                    // scan ends quickly.
                    if (DateTime.Now >= repairGridDeadline)
                    {
                        break;
                    }

                    for (double x = left; x <= maxX; )
                    {
                        if (DateTime.Now >= repairGridDeadline)
                        {
                            break;
                        }

                        MovePieceLeftTopTo(piece, x, y);

                        // Besides the collision test, the piece's world bounds inflated by 0.22 mm
                        // must not intersect any other piece's bounds. This rejects positions
                        // where only the boxes touch, such as inside another piece's concave hole.
                        bool hasCollision = PieceHasAnyCollision(piece);
                        if (!hasCollision)
                        {
                            var candidateBounds = ComputePieceBoundsWorld(piece);
                            candidateBounds.Inflate(0.22, 0.22);

                            foreach (var other in _doc.Pieces)
                            {
                                if (ReferenceEquals(other, piece)) continue;
                                var otherBounds = ComputePieceBoundsWorld(other);
                                if (candidateBounds.IntersectsWith(otherBounds))
                                {
                                    hasCollision = true;
                                    break;
                                }
                            }
                        }

                        // The piece is left at the first accepted position.
                        if (!PieceOutsidePlacementArea(piece) && !hasCollision)
                        {
                            return true;
                        }

                        double xStep = step;
                        if (maxX - x < coarseLoopStep)
                        {
                            xStep = Math.Max(2.0, step * 0.35);
                        }

                        x += xStep;
                    }
                }
            }

            // The timeout is logged only when the deadline has passed.
            if (DateTime.Now >= repairGridDeadline)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log("Nesting repair DEBUG: timeout grid pezzo=" + piece.Name + ".");
                }), DispatcherPriority.Background);
            }

            RestorePieceNestSnapshot(piece, snapshot);
            return false;
        }

        /// <summary>
        /// Lifts up to maxPiecesToTry (at least 1) unlocked, in-area pieces with the rightmost
        /// right edges, smaller area first on ties, and tries to hole-fill each within the current
        /// used right. A move is kept when the overall used right drops by more than 0.5 mm, or
        /// when the piece's own left or right edge moves left by more than 1 mm; otherwise the
        /// piece is restored. The pass stops once _autoNestEndTime is reached.
        /// </summary>
        private void ReinsertRightmostPiecesPass(NestingOptions options, int maxPiecesToTry)
        {
            if (_doc == null)
            {
                return;
            }

            double buffer = Math.Max(0.0, options.BufferMm);
            // Serves as the right limit for hole filling and tightens as moves are accepted.
            double bestLen = GetCurrentNestUsedRight();
            int moved = 0;

            // The candidate list is fixed up front, so pieces moved during this pass are not
            // reconsidered.
            var candidates = _doc.Pieces
                .Where(p => !p.Locked && !PieceOutsidePlacementArea(p))
                .OrderByDescending(p => p.Bounds.Right)
                .ThenBy(p => PieceArea(p))
                .Take(Math.Max(1, maxPiecesToTry))
                .ToList();

            foreach (var piece in candidates)
            {
                if (DateTime.Now >= _autoNestEndTime) break;

                var snapshot = CapturePieceNestSnapshot(piece);
                double oldRight = piece.Bounds.Right;
                double oldLeft = piece.Bounds.Left;

                // Parking the piece 1200 mm past the right edge excludes it from the fixed set
                // built next.
                MovePieceLeftTopTo(piece,
                    _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1200.0,
                    _doc.PlacementArea.OriginY + 1200.0);

                var fixedPieces = _doc.Pieces
                    .Where(p => !ReferenceEquals(p, piece) && !PieceOutsidePlacementArea(p))
                    .ToList();

                double placementRight = bestLen;
                double placementBottom = buffer + 0.8;
                bool ok = TryPlacePieceInExistingHoles(
                    piece,
                    fixedPieces,
                    options,
                    placementBottom,
                    placementRight,
                    oldRight,
                    oldLeft,
                    false);

                if (!ok || PieceHasAnyCollision(piece) || PieceOutsidePlacementArea(piece))
                {
                    RestorePieceNestSnapshot(piece, snapshot);
                    continue;
                }

                double newRight = GetCurrentNestUsedRight();
                bool lengthImproved = newRight < bestLen - 0.5;
                // With oldRight 1500, a new right edge of 1498.5 is not enough, since the shift
                // must exceed 1 mm.
                bool inserted = piece.Bounds.Right < oldRight - 1.0 || piece.Bounds.Left < oldLeft - 1.0;

                if (!lengthImproved && !inserted)
                {
                    RestorePieceNestSnapshot(piece, snapshot);
                    continue;
                }

                // Math.Min keeps the limit from growing when a move is kept only because the piece
                // itself moved left.
                bestLen = Math.Min(bestLen, newRight);
                moved++;
            }

            // Logs a single localized message carrying the count of moved pieces.
            if (moved > 0)
            {
                int movedForLog = moved;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(string.Format(LocalizationService.T("Nesting: reinseriti {0} pezzi dal bordo destro."), movedForLog));
                }), DispatcherPriority.Background);
            }
        }
    }
}
