/*
 * Measures and scores the current nesting layout held in _doc, treating every piece on the parking
 * shelf as unplaced and every other piece outside the placement area as out of bounds.
 * UpdateFinalNestingProblemFlags rewrites each piece's HasCollision flag and returns the outside
 * pieces and colliding pairs, each pair tested against every other.
 * EvaluateCurrentNestingAlternative turns counts, used length and area use into one tiered score
 * and attaches a snapshot of the pieces. GetCurrentNestUsedLength and CountNestingCollisionsFast
 * feed that score, the latter checking only pairs returned by a spatial grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Automation.Peers;
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// With no document an empty result comes back and no piece flags are touched.
        /// </summary>
        private FinalNestingValidationResult UpdateFinalNestingProblemFlags(
            bool trueZeroNestingBuffer = false,
            bool strictPlacementBoundary = false)
        {
            FinalNestingValidationResult result = new();

            if (_doc == null)
            {
                return result;
            }

            // Flags are cleared first so a piece flagged by an earlier run is not left marked once
            // it no longer collides.
            foreach (IsoPiece piece in _doc.Pieces)
            {
                piece.HasCollision = false;
            }

            // Shelf pieces are skipped in both passes, so they are never flagged or reported.
            HashSet<IsoPiece> shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces);
            HashSet<IsoPiece> outsideSet = new HashSet<IsoPiece>();

            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (shelfSet.Contains(piece))
                {
                    continue;
                }

                // strictPlacementBoundary only picks the boundary test; the collision test below
                // is controlled by trueZeroNestingBuffer alone.
                bool isOutside = strictPlacementBoundary
                    ? PieceOutsidePlacementAreaManualStrict(piece)
                    : PieceOutsidePlacementArea(piece);

                if (!isOutside)
                {
                    continue;
                }

                outsideSet.Add(piece);
                result.OutsidePieces.Add(piece);

                // An outside piece is marked through the same HasCollision flag but is kept out of
                // the pair test below.
                piece.HasCollision = true;
            }

            List<IsoPiece> placedPieces = _doc.Pieces
                .Where(p => !shelfSet.Contains(p) && !outsideSet.Contains(p))
                .ToList();

            // Every unordered pair is tested once (j starts after i), so the work grows with the
            // square of the placed count.
            for (int i = 0; i < placedPieces.Count; i++)
            {
                IsoPiece a = placedPieces[i];

                for (int j = i + 1; j < placedPieces.Count; j++)
                {
                    IsoPiece b = placedPieces[j];

                    // Pieces of the same butterfly pair are never reported against each other.
                    if (AreSameButterflyPair(a, b))
                    {
                        continue;
                    }

                    if (IsInvalidNestingPlacement(a, b, bufferMm: 0.0, trueZeroNestingBuffer: trueZeroNestingBuffer))
                    {
                        a.HasCollision = true;
                        b.HasCollision = true;

                        // A piece in several collisions is listed once, while each pair adds its
                        // own entry and trace.
                        if (!result.CollisionPieces.Contains(a))
                        {
                            result.CollisionPieces.Add(a);
                        }

                        if (!result.CollisionPieces.Contains(b))
                        {
                            result.CollisionPieces.Add(b);
                        }

                        result.CollisionPairs.Add(a.Name + " <-> " + b.Name);
                        result.CollisionTraces.Add(BuildFinalNestingCollisionTrace(
                            a,
                            b,
                            bufferMm: 0.0,
                            trueZeroNestingBuffer: trueZeroNestingBuffer));
                    }
                }
            }

            // Lists are sorted by name, ignoring case, so the report order does not depend on the
            // document's piece order.
            result.CollisionPieces.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            result.OutsidePieces.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            result.CollisionPairs.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        private NestingAlternativeResult EvaluateCurrentNestingAlternative(int attemptIndex)
        {
            if (_doc == null)
            {
                return new NestingAlternativeResult { AttemptIndex = attemptIndex };
            }

            bool timingTrace = _lockedTimingTraceActive932;
            // The attempt number shown in the trace is the locked one when positive, otherwise the
            // 1-based attemptIndex + 1.
            int timingAttempt = _lockedTimingTraceAttempt932 > 0 ? _lockedTimingTraceAttempt932 : (attemptIndex + 1);
            Stopwatch? timingTotal = timingTrace ? Stopwatch.StartNew() : null;
            Stopwatch? timingStep = timingTrace ? Stopwatch.StartNew() : null;

            // Nulls and duplicates on the shelf are dropped, so a piece listed twice counts once.
            List<IsoPiece> unplacedPieces = _parkingShelfPieces
                .Where(p => p != null)
                .Distinct()
                .ToList();
            HashSet<IsoPiece> unplacedSet = new HashSet<IsoPiece>(unplacedPieces);

            if (timingTrace)
            {
                LogLockedTimingTrace932($"ALT {timingAttempt} eval setup END ms={timingStep!.ElapsedMilliseconds}, shelf={unplacedPieces.Count}");
            }

            timingStep?.Restart();
            int placedCount = _doc.Pieces.Count(p => !unplacedSet.Contains(p) && !PieceOutsidePlacementArea(p));
            int outsideCount = _doc.Pieces.Count(p => !unplacedSet.Contains(p) && PieceOutsidePlacementArea(p));
            // Out-of-bounds pieces count as unplaced too, so unplacedCount is shelf pieces plus
            // outside pieces.
            int unplacedCount = unplacedPieces.Count + outsideCount;
            if (timingTrace) LogLockedTimingTrace932($"ALT {timingAttempt} eval count-placed END ms={timingStep!.ElapsedMilliseconds}, placed={placedCount}, fuori={unplacedCount}");

            timingStep?.Restart();
            int collisionCount = CountNestingCollisionsFast();
            if (timingTrace) LogLockedTimingTrace932($"ALT {timingAttempt} eval collision-count END ms={timingStep!.ElapsedMilliseconds}, coll={collisionCount}");

            timingStep?.Restart();
            double usedLength = GetCurrentNestUsedLength();
            if (timingTrace) LogLockedTimingTrace932($"ALT {timingAttempt} eval used-length END ms={timingStep!.ElapsedMilliseconds}, L={usedLength:F0}");

            // Both factors are floored at 1 so an empty layout (usedLength 0) gives sheetArea 1
            // instead of a division by zero; placedArea is then 0 and the ratio 0.
            double sheetArea = Math.Max(1.0, usedLength * Math.Max(1.0, _doc.PlacementArea.HeightMm));
            timingStep?.Restart();
            double placedArea = _doc.Pieces
                .Where(p => !unplacedSet.Contains(p) && !PieceOutsidePlacementArea(p))
                .Sum(p => Math.Max(0.0, p.Bounds.Width) * Math.Max(0.0, p.Bounds.Height));
            if (timingTrace) LogLockedTimingTrace932($"ALT {timingAttempt} eval piece-area END ms={timingStep!.ElapsedMilliseconds}");

            double consumptionRatio = placedArea / sheetArea;

            double score;
            // The tiers keep any layout with unplaced pieces above any that only collides, and
            // that above any clean one, unless the used-length term reaches the gap of 5e14
            // (usedLength near 5e8). Example: 2 unplaced, 1 of them outside, L=3000 gives 1e15 +
            // 2e12 + 5e12 + 3e9.
            if (unplacedCount > 0)
            {
                score = 1000000000000000.0 + (unplacedCount * 1000000000000.0) + (usedLength * 1000000.0);
                if (outsideCount > 0)
                {
                    // Outside pieces are already counted in unplacedCount, so each one adds 6e12
                    // in total against 1e12 for a shelf piece.
                    score += outsideCount * 5000000000000.0;
                }
            }
            else if (collisionCount > 0)
            {
                score = 500000000000000.0 + (collisionCount * 1000000000000.0) + (usedLength * 1000000.0);
            }
            else
            {
                List<IsoPiece> placedPieces = _doc.Pieces
                    .Where(p => !unplacedSet.Contains(p) && !PieceOutsidePlacementArea(p))
                    .ToList();
                // With nothing placed, top and bottom both fall to OriginY and the vertical extent
                // is 0.
                double pieceTop = placedPieces.Count == 0 ? _doc.PlacementArea.OriginY : placedPieces.Min(p => p.Bounds.Top);
                double pieceBottom = placedPieces.Count == 0 ? _doc.PlacementArea.OriginY : placedPieces.Max(p => p.Bounds.Bottom);
                double verticalExtent = Math.Max(0.0, pieceBottom - pieceTop);

                // Example: L=3000, extent 1200, ratio 0.8 gives 3e9 + 21,600,000 - 280,000; length
                // dominates, then height, and fill only breaks near-ties.
                score = (usedLength * 1000000.0)
                      + (verticalExtent * 18000.0)
                      - (consumptionRatio * 350000.0);
            }

            timingStep?.Restart();
            // The snapshot is taken after all measurements, so it records the same piece state the
            // score was computed from.
            Dictionary<IsoPiece, PieceNestSnapshot> snapshotCapture = CaptureNestDocumentSnapshot();
            if (timingTrace)
            {
                LogLockedTimingTrace932($"ALT {timingAttempt} eval snapshot END ms={timingStep!.ElapsedMilliseconds}, pieces={snapshotCapture.Count}");
                LogLockedTimingTrace932($"ALT {timingAttempt} eval TOTAL ms={timingTotal!.ElapsedMilliseconds}");
            }

            return new NestingAlternativeResult
            {
                AttemptIndex = attemptIndex,
                Snapshot = snapshotCapture,
                Score = score,
                UsedLength = usedLength,
                ConsumptionPercent = consumptionRatio * 100.0,
                PlacedCount = placedCount,
                UnplacedCount = unplacedCount,
                CollisionCount = collisionCount,
                UnplacedPieces = unplacedPieces
            };
        }

        private double GetCurrentNestUsedLength()
        {
            if (_doc == null)
            {
                return 0.0;
            }

            // Starting at OriginX, with the result floored at 0, keeps pieces lying left of the
            // origin from giving a negative length. Example: origin 100, rightmost placed edge
            // 2600 gives 2500.
            double maxX = _doc.PlacementArea.OriginX;
            HashSet<IsoPiece> shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces);
            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (!shelfSet.Contains(piece) && !PieceOutsidePlacementArea(piece))
                {
                    maxX = Math.Max(maxX, piece.Bounds.Right);
                }
            }

            return Math.Max(0.0, maxX - _doc.PlacementArea.OriginX);
        }

        private int CountNestingCollisionsFast()
        {
            if (_doc == null)
            {
                return 0;
            }

            int collisions = 0;
            HashSet<IsoPiece> shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces);
            // Shelf and outside pieces are excluded here as in the other measures, so they never
            // add collisions.
            List<IsoPiece> placedPieces = _doc.Pieces
                .Where(p => !shelfSet.Contains(p) && !PieceOutsidePlacementArea(p))
                .ToList();
            CollisionSpatialGrid spatialGrid = new CollisionSpatialGrid(0.0);

            // Each piece is queried against pieces inserted before it and only then inserted
            // itself, so a pair is counted at most once and a piece is never tested against
            // itself.
            foreach (IsoPiece piece in placedPieces)
            {
                Rect pieceBounds = ComputePieceBoundsWorld(piece);
                // Only candidates the grid returns for these bounds are tested; any pair it does
                // not return adds no collision.
                foreach (IsoPiece candidate in spatialGrid.Query(pieceBounds, 0.0))
                {
                    if (AreSameButterflyPair(piece, candidate))
                    {
                        continue;
                    }

                    // Same predicate as the final validation, with no tolerance relaxation.
                    if (IsInvalidNestingPlacement(piece, candidate, 0.0, false))
                    {
                        collisions++;
                    }
                }

                spatialGrid.Insert(piece, pieceBounds);
            }

            return collisions;
        }
    }
}
