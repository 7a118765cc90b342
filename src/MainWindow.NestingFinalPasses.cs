/*
 * Runs final clean-up passes over an already nested sheet; each pass lifts unlocked pieces out,
 * searches for a better position, and keeps the move only if the piece stays inside the placement
 * area, collides with nothing and does not push the used right edge further out. Every trial
 * starts from a snapshot taken with CapturePieceNestSnapshot, and any rejected or abandoned trial
 * is undone with RestorePieceNestSnapshot. Pieces are removed from the layout by moving them far
 * to the right of the sheet, so that the PieceOutsidePlacementArea filter leaves them out of the
 * fixed obstacle list. TryPlacePieceInExistingHoles and TryPlacePieceInFreedBlockArea do the
 * position search for the block, parking and hole passes. OptimizeSmallPiecesPass instead relies
 * on TryPlacePieceAdvanced. Log messages are posted to the UI dispatcher at background priority
 * rather than written inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        // -----------------------------------------------------------------
        // Pass finale dedicato alla reinserzione del blocco destro.
        // Prova pochi pezzi più grandi/sporgenti del set usato nel pass
        // block-shift. Se non riesce, ripristina lo stato precedente.
        private void ReinsertRightmostSmallBlockPass(NestingOptions options, int maxPiecesToTry)
        {
            // With no document there is nothing to nest, so the pass exits before logging or
            // touching any piece.
            if (_doc == null) return;

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Uses the same variant formula as the block-sizing step below, so the logged
                // variant matches the one actually applied.
                Log(string.Format(LocalizationService.T("Nesting blocco destro: pass avviato variante={0}."), Math.Abs(_nestingAttemptSerial + _nestingAttemptMode) % 6));
            }), DispatcherPriority.Background);

            double localBuffer = Math.Max(0, options.BufferMm);
            double oldUsedRight = GetCurrentNestUsedRight();
            // The variant cycles 0–5 with the attempt serial and mode. For example, serial+mode =
            // 7 gives 7 % 6 = 1, so with maxPiecesToTry = 4 the block size becomes max(2, 4 − 2) =
            // 2.
            int variant = Math.Abs(_nestingAttemptSerial + _nestingAttemptMode) % 6;
            int blockSize = Math.Max(2, maxPiecesToTry);

            if (variant == 1) blockSize = Math.Max(2, maxPiecesToTry - 2);
            else if (variant == 2) blockSize = Math.Max(3, maxPiecesToTry - 1);
            else if (variant == 3) blockSize = maxPiecesToTry + 1;
            else if (variant == 4) blockSize = maxPiecesToTry + 2;
            else if (variant == 5) blockSize = Math.Max(2, maxPiecesToTry);

            var ordered = _doc.Pieces.Where(p => !p.Locked && !PieceOutsidePlacementArea(p));
            if (variant == 5)
            {
                // Variant 5 only considers pieces near the right edge. With a 3000 mm wide area
                // the margin is max(120, 300) = 300, so if the used right is 2500 only pieces
                // reaching past 2200 qualify, smallest first.
                double rightLimit = oldUsedRight - Math.Max(120, _doc.PlacementArea.WidthMm * 0.10);
                ordered = ordered
                    .Where(p => p.Bounds.Right >= rightLimit)
                    .OrderBy(p => PieceArea(p))
                    .ThenByDescending(p => p.Bounds.Right);
            }
            else
            {
                ordered = ordered
                    .OrderByDescending(p => p.Bounds.Right)
                    .ThenBy(p => PieceArea(p));
            }
            // Variants 2 and 4 skip the one or two rightmost candidates, so the block is taken
            // from pieces just behind the outermost ones.
            int skipBlockPieces = variant == 2 ? 1 : (variant == 4 ? 2 : 0);
            var block = ordered.Skip(skipBlockPieces).Take(blockSize).ToList();

            // A single piece is not treated as a block; returning here leaves the layout untouched
            // and takes no snapshots.
            if (block.Count < 2) return;

            // Snapshots, old right edges and old left edges are all recorded before the pieces are
            // moved away, because the placement helpers need each piece's original band.
            var oldSnapshots = block.ToDictionary(p => p, p => CapturePieceNestSnapshot(p));
            var oldRights = block.ToDictionary(p => p, p => p.Bounds.Right);
            var oldLefts = block.ToDictionary(p => p, p => p.Bounds.Left);
            // The freed area is the union of the block's bounds taken before removal; it later
            // bounds the search grid in TryPlacePieceInFreedBlockArea.
            Rect freedArea = Rect.Empty;
            foreach (var block2 in block)
            {
                Rect b = block2.Bounds;
                if (freedArea.IsEmpty) freedArea = b;
                else freedArea.Union(b);
            }

            // Rimozione simulata del blocco. Non taglia, non combina e non
            // cambia materiale: il piano viene solo riaperto per un riposizionamento.
            foreach (var p in block)
            {
                // Parking the block 1500 mm beyond the right edge takes it off the sheet, so the
                // pieces cannot block each other or the fixed pieces while they are re-placed.
                MovePieceLeftTopTo(p,
                    _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1500,
                    _doc.PlacementArea.OriginY + 1500);
            }

            // The block is excluded explicitly as well as by the outside-area test, and pieces
            // already outside the area are not treated as obstacles.
            var fixedPieces = _doc.Pieces.Where(p => !block.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
            bool ok = true;
            int placedCount = 0;

            // Largest pieces go first so that smaller ones can fill whatever space remains.
            foreach (var p in block.OrderByDescending(PieceArea))
            {
                // The first attempt uses hole candidates capped at the old used right, and
                // allowSameRightBand is true so a piece may land back in its own vertical band.
                bool p2done = TryPlacePieceInExistingHoles(
                    p, fixedPieces, options, localBuffer,
                    oldUsedRight, oldRights[p], oldLefts[p], true);
                if (!p2done)
                {
                    // If no hole fits, the fallback searches a grid around the freed rectangle
                    // under the same right cap.
                    p2done = TryPlacePieceInFreedBlockArea(
                        p, fixedPieces, options, localBuffer,
                        oldUsedRight, freedArea);
                }
                // The result is rechecked against every piece, not only the fixed list. A failure
                // does not stop the loop, so the remaining pieces are still tried and the log can
                // report the count.
                if (!p2done || PieceOutsidePlacementArea(p) || PieceHasAnyCollision(p))
                {
                    ok = false;
                    continue;
                }
                // Each placed piece becomes an obstacle for the block pieces placed after it.
                fixedPieces.Add(p);
                placedCount++;
            }

            // The new used right is measured before any restore, so the log shows the width the
            // attempt actually reached.
            double newUsedRight = GetCurrentNestUsedRight();
            // If any block piece could not be placed, the whole block is rolled back to its
            // snapshots, including the pieces that were placed.
            if (placedCount < block.Count)
            {
                int mancanti = block.Count - placedCount;
                foreach (var kv in oldSnapshots) RestorePieceNestSnapshot(kv.Key, kv.Value);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(string.Format(LocalizationService.T("Nesting blocco destro scartato: reinseriti {0}/{1}, mancanti={2}, prima={3:F1}, dopo={4:F1}."), placedCount, block.Count, mancanti, oldUsedRight, newUsedRight));
                }), DispatcherPriority.Background);
                return;
            }

            // Reaching this point means every block piece was placed. The move is kept only if the
            // used right edge shrank by more than 0.5 mm; otherwise every snapshot is restored.
            if (!ok || placedCount < block.Count || newUsedRight >= oldUsedRight - 0.5)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(string.Format(LocalizationService.T("Nesting blocco destro scartato: ok={0}, piazzati={1}, prima={2:F1}, dopo={3:F1}."), ok, placedCount, oldUsedRight, newUsedRight));
                }), DispatcherPriority.Background);
                foreach (var kv in oldSnapshots) RestorePieceNestSnapshot(kv.Key, kv.Value);
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(string.Format(LocalizationService.T("Nesting blocco destro accettato: piazzati={0}/{1}, prima={2:F1}, dopo={3:F1}."), placedCount, block.Count, oldUsedRight, newUsedRight));
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Searches for the best position of one piece near a given rectangle without letting its
        /// right edge pass maxAllowedRight. Candidates come from three sources: a coarse grid
        /// around the rectangle, hole points from BuildHoleCandidatePoints, and contact points
        /// around each fixed piece. Each candidate is tried at every allowed angle, and the piece
        /// is left at the lowest-scoring valid pose. It returns false, with the piece restored,
        /// when nothing fits or when time runs out.
        /// </summary>
        private bool TryPlacePieceInFreedBlockArea(IsoPiece piece, List<IsoPiece> fixedPieces, NestingOptions options, double buffer, double maxAllowedRight, Rect freedArea)
        {
            if (_doc == null || piece == null || freedArea.IsEmpty) return false;

            var original = CapturePieceNestSnapshot(piece);
            PieceNestSnapshot? best = null;
            double bestScore = double.MaxValue;
            const double xMarginExact = 1.0;

            double minX = _doc.PlacementArea.OriginX + buffer;
            double minY = _doc.PlacementArea.OriginY + buffer;
            double maxX = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm;
            double maxY = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;

            // The clamp to 1 mm keeps the grid step and bounds usable for degenerate zero-size
            // bounds.
            double pieceW = Math.Max(1, piece.Bounds.Width);
            double pieceH = Math.Max(1, piece.Bounds.Height);

            var candidatePoints = new List<Point>();
            void AddCandidate(double x, double y)
            {
                // Rounding to 0.01 mm lets near-identical points collapse in the Distinct step
                // below; the 0.01 tolerances absorb that rounding at the borders.
                x = Math.Round(x, 2);
                y = Math.Round(y, 2);
                if (x < minX - 0.01 || y < minY - 0.01) return;
                if (x + pieceW > maxX + 0.01 || y + pieceH > maxY + 0.01) return;
                // Candidates whose right edge passes the allowed right by more than 1 mm are
                // dropped before any trial is made.
                if (x + pieceW > maxAllowedRight + xMarginExact) return;
                candidatePoints.Add(new Point(x, y));
            }

            // The grid reaches 80 mm plus the piece width and buffer to the left of the freed
            // area, and stops at the right cap or just past the freed area.
            double xMin = Math.Max(minX, freedArea.Left - pieceW - buffer - 80);
            double xMax = Math.Min(maxAllowedRight - pieceW, freedArea.Right + buffer + DuplicatePieceOffsetMm);
            double yMin = minY;
            // Called with the full-height left pocket from the parking pass, yMax becomes maxY −
            // pieceH, so the grid then covers the whole sheet height.
            double yMax = Math.Min(maxY - pieceH, Math.Max(minY, freedArea.Bottom + buffer + 80));
            // The step is a quarter of the piece's smaller side, clamped to 6–12 mm. For example,
            // a 30×100 piece gives 30 / 4 = 7.5 mm.
            double step = Math.Max(6, Math.Min(12, Math.Min(pieceW, pieceH) / 4.0));

            for (double y = yMin; y <= yMax; y += step)
            {
                for (double x = xMin; x <= xMax; x += step)
                {
                    AddCandidate(x, y);
                }
            }

            foreach (var cp in BuildHoleCandidatePoints(piece, fixedPieces, buffer))
            {
                if (cp.X + pieceW <= maxAllowedRight + xMarginExact) AddCandidate(cp.X, cp.Y);
            }

            // Eight contact positions per fixed piece: to its left or right aligned to its top or
            // bottom, and above or below aligned to its left or right, each one buffer away.
            foreach (var other in fixedPieces)
            {
                var obBounds = other.Bounds;
                if (obBounds.IsEmpty) continue;
                AddCandidate(obBounds.Left - pieceW - buffer, obBounds.Top);
                AddCandidate(obBounds.Left - pieceW - buffer, obBounds.Bottom - pieceH);
                AddCandidate(obBounds.Right + buffer, obBounds.Top);
                AddCandidate(obBounds.Right + buffer, obBounds.Bottom - pieceH);
                AddCandidate(obBounds.Left, obBounds.Top - pieceH - buffer);
                AddCandidate(obBounds.Right - pieceW, obBounds.Top - pieceH - buffer);
                AddCandidate(obBounds.Left, obBounds.Bottom + buffer);
                AddCandidate(obBounds.Right - pieceW, obBounds.Bottom + buffer);
            }

            // Sorting by X before Take(2500) means that, when trimmed, the leftmost candidates
            // survive.
            candidatePoints = candidatePoints
                .Distinct()
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .Take(2500)
                .ToList();

            if (candidatePoints.Count == 0)
            {
                RestorePieceNestSnapshot(piece, original);
                return false;
            }

            // The spatial grid means each trial only runs the exact placement test against the
            // pieces Query returns for the candidate bounds plus buffer.
            var fixedGridLocal = new NestingSpatialGrid(fixedPieces, buffer);
            var anglesLocal = GetAllowedNestAngles(options);

            foreach (double angle in anglesLocal)
            {
                foreach (var pt in candidatePoints)
                {
                    // On abort or timeout the piece is returned to its original pose, not left at
                    // the last trial or the best pose found so far.
                    if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                    {
                        RestorePieceNestSnapshot(piece, original);
                        return false;
                    }

                    // Each trial restarts from the original pose so that rotations from earlier
                    // trials do not pile up.
                    RestorePieceNestSnapshot(piece, original);
                    RotatePieceForNesting(piece, angle);
                    MovePieceLeftTopTo(piece, pt.X, pt.Y);

                    // The candidate filter used unrotated bounds, so the area and right-cap tests
                    // are repeated after rotation.
                    if (PieceOutsidePlacementArea(piece)) continue;
                    if (piece.Bounds.Right > maxAllowedRight + xMarginExact) continue;

                    bool collision = false;
                    foreach (var other in fixedGridLocal.Query(piece.Bounds, buffer))
                    {
                        if (IsInvalidNestingPlacement(piece, other, buffer, false))
                        {
                            collision = true;
                            break;
                        }
                    }
                    if (collision) continue;

                    // Si premiano le posizioni più a sinistra, poi più in alto.
                    double score =
                        piece.Bounds.Right * 100000 +
                        piece.Bounds.Top * 250 +
                        piece.Bounds.Left +
                        (Math.Abs(angle) < 0.1 ? 0 : 500);

                    // The right edge weighs 100000 per mm, so a 1 mm gain on the right beats up to
                    // 400 mm of difference in Top (250 per mm). A non-zero angle adds 500.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = CapturePieceNestSnapshot(piece);
                    }
                }
            }

            if (best == null)
            {
                RestorePieceNestSnapshot(piece, original);
                return false;
            }

            RestorePieceNestSnapshot(piece, best);
            return true;
        }

        // -----------------------------------------------------------------
        // Reinserimento del parcheggio a sinistra a piano fisso.
        //
        // Prende i pezzi tenuti in parcheggio e prova a reinserirli nella
        // fascia sinistra del foglio, entro il confine consentito, con le
        // rotazioni ammesse. Se nessun piazzamento è valido per un pezzo,
        // quel pezzo resta in parcheggio.
        private int TryReinsertParkingShelfAfterBlockRelease(
            List<IsoPiece> piecesToTry,
            NestingOptions options,
            double buffer,
            double maxAllowedRight)
        {
            if (_doc == null || piecesToTry == null || piecesToTry.Count == 0) return 0;

            int placed = 0;
            var reinserted = new List<IsoPiece>();
            foreach (var piece in piecesToTry.Where(p => p != null).OrderByDescending(PieceArea).ToList())
            {
                // Each piece keeps its own snapshot so a failed reinsertion returns it to the
                // shelf position.
                var original = CapturePieceNestSnapshot(piece);
                // The obstacle list is rebuilt for every piece. Other pieces still waiting in the
                // list are ignored, but ones already reinserted in this call count as obstacles.
                var fixedPieces = _doc.Pieces
                    .Where(p => !ReferenceEquals(p, piece) && (!piecesToTry.Contains(p) || reinserted.Contains(p)) && !PieceOutsidePlacementArea(p))
                    .ToList();

                // The pocket spans from the area origin to 120 mm past the allowed right, over the
                // full height, and is passed as the freed rectangle to drive the grid search.
                var leftPocket = new Rect(
                    _doc.PlacementArea.OriginX,
                    _doc.PlacementArea.OriginY,
                    Math.Max(1, maxAllowedRight + 120.0 - _doc.PlacementArea.OriginX),
                    _doc.PlacementArea.HeightMm);

                if (!TryPlacePieceInFreedBlockArea(piece, fixedPieces, options, buffer, maxAllowedRight + 120.0, leftPocket))
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                // The result is rechecked against all pieces and against the widened cap of
                // maxAllowedRight + 120 before the piece counts as reinserted.
                if (PieceOutsidePlacementArea(piece) || PieceHasAnyCollision(piece) || piece.Bounds.Right > maxAllowedRight + 120.0)
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                // I pezzi reinseriti escono davvero dal parcheggio.
                if (_parkingShelfPieces.Contains(piece)) _parkingShelfPieces.Remove(piece);
                // Only pieces that pass every check are counted and join the obstacle set for the
                // next piece.
                reinserted.Add(piece);
                placed++;
            }

            return placed;
        }

        // -----------------------------------------------------------------
        // Nesting 2/3: secondo passaggio sui pezzi piccoli.
        // Non cambia il numero di fogli: serve a compattare i pezzi piccoli
        // di chiusura, così il risultato non lascia un'isola distaccata dal
        // foglio.
        private void OptimizeSmallPiecesPass(NestingOptions options)
        {
            if (_doc == null) return;
            double localBuffer = Math.Max(0, options.BufferMm);
            // Small means a bounding-box area under 45000 mm², such as 200×225. Larger small
            // pieces are handled first.
            var small = _doc.Pieces
                .Where(p => !p.Locked && !PieceOutsidePlacementArea(p))
                .Where(p => p.Bounds.Width * p.Bounds.Height < 45000)
                .OrderByDescending(p => p.Bounds.Width * p.Bounds.Height)
                .ToList();

            foreach (var piece in small)
            {
                var original = CapturePieceNestSnapshot(piece);
                // The used right is sampled per piece, so each move is judged against the layout
                // left by the previous accepted move.
                double oldUsedRight = GetCurrentNestUsedRight();
                double oldTop = piece.Bounds.Top;
                double oldBottom = piece.Bounds.Bottom;

                // Moving the piece 500 mm beyond the sheet removes it from the obstacle list built
                // next.
                MovePieceLeftTopTo(piece, _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 500,
                                         _doc.PlacementArea.OriginY + 500);
                var fixedPieces = _doc.Pieces.Where(p => p != piece && !PieceOutsidePlacementArea(p)).ToList();

                if (!TryPlacePieceAdvanced(piece, fixedPieces, options, localBuffer))
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                // Unlike the right-edge test below, any collision or out-of-area result always
                // rolls back.
                if (PieceHasAnyCollision(piece) || PieceOutsidePlacementArea(piece))
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                double newUsedRight = GetCurrentNestUsedRight();
                // A 1 mm tolerance keeps rounding noise from counting as widening.
                bool widensRight = newUsedRight > oldUsedRight + 1.0;
                bool duplicateVertical = piece.Bounds.Top < oldTop - DuplicatePieceOffsetMm ||
                                         piece.Bounds.Bottom < oldBottom - DuplicatePieceOffsetMm;

                // Annulla lo spostamento se allarga l'estensione dx, salvo uno
                // sfalsamento verticale del duplicato di almeno 20 mm.
                if (widensRight && !duplicateVertical)
                {
                    RestorePieceNestSnapshot(piece, original);
                }
            }
            // During auto nesting the collision refresh is skipped here.
            if (!_isAutoNesting) UpdateAllCollisions();
        }

        // -----------------------------------------------------------------
        // Nesting 4: riempimento residui.
        // Dopo il compattamento, prova a rimettere i pezzi negli spazi residui
        // se entrano senza collisione e senza allargare il foglio.
        private void FillRemainingHolesPass(NestingOptions options)
        {
            if (_doc == null) return;
            double localBuffer = Math.Max(0, options.BufferMm);
            // This is the reference right edge for the whole pass; it only ever decreases, as
            // accepted moves tighten it.
            double oldRightForScore = GetCurrentNestUsedRight();
            int movedCount = 0;

            // Non uscire dopo il primo successo: riprova tutti i pezzi dal pezzo
            // più piccolo al più grande, così i piccoli possono infilarsi negli
            // spazi sopra/sotto i pezzi grandi già inseriti.
            var order = _doc.Pieces
                .Where(p => !p.Locked && !PieceOutsidePlacementArea(p))
                .OrderBy(p => p.Bounds.Width * p.Bounds.Height)
                .ThenBy(p => Math.Max(p.Bounds.Width, p.Bounds.Height))
                .ToList();

            foreach (var piece in order)
            {
                // Either abort condition ends the pass; moves already accepted are kept.
                if (ShouldAbortLockedLargePostBestTrial931()) break;
                if (IsAutoNestTimeExpired()) break;
                var original = CapturePieceNestSnapshot(piece);
                // The old edges are taken before the piece is moved off-sheet; they feed both the
                // hole search and the acceptance test below.
                double oldRight = piece.Bounds.Right;
                double oldLeft = piece.Bounds.Left;

                MovePieceLeftTopTo(piece, _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1000,
                                         _doc.PlacementArea.OriginY + 1000);
                var fixedPieces = _doc.Pieces.Where(p => p != piece && !PieceOutsidePlacementArea(p)).ToList();

                // Riempimento conservativo a destra: il pezzo può stare nell'ultimo
                // foglio occupato, ma solo se non allarga la bounding box utile e non collide.
                if (!TryPlacePieceInExistingHoles(piece, fixedPieces, options, localBuffer, oldRightForScore, oldRight, oldLeft))
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                if (PieceHasAnyCollision(piece) || PieceOutsidePlacementArea(piece))
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                // This checks the whole nest's used right, not the piece, against the current
                // reference plus 1 mm.
                if (GetCurrentNestUsedRight() > oldRightForScore + 1.0)
                {
                    RestorePieceNestSnapshot(piece, original);
                    continue;
                }

                // Sposta solo se il riempimento avvicina il pezzo verso la chiusura,
                // evitando piazzamenti inutili che allargherebbero il foglio.
                if (piece.Bounds.Right < oldRight - 1.0 || piece.Bounds.Left < oldLeft - 1.0)
                {
                    movedCount++;
                    // Tightening the reference makes later pieces obey the narrower width this
                    // move achieved.
                    oldRightForScore = Math.Min(oldRightForScore, GetCurrentNestUsedRight());
                }
                else
                {
                    RestorePieceNestSnapshot(piece, original);
                }
            }

            // Nothing is logged when no piece moved.
            if (movedCount > 0)
            {
                int movedCountForLog = movedCount;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log(string.Format(LocalizationService.T("Nesting hole filling: riposizionati {0} pezzi in spazi residui."), movedCountForLog));
                }), DispatcherPriority.Background);
            }

            if (!_isAutoNesting) UpdateAllCollisions();
        }

        // -----------------------------------------------------------------
        // Riempimento residui senza allargare il foglio attuale.
        //
        // Il pezzo può entrare soltanto se resta entro maxAllowedRight.
        private bool TryPlacePieceInExistingHoles(IsoPiece piece, List<IsoPiece> fixedPieces,
            NestingOptions options, double buffer, double maxAllowedRight, double oldRight, double oldLeft, bool allowSameRightBand = false)
        {
            if (_doc == null) return false;

            var original = CapturePieceNestSnapshot(piece);
            PieceNestSnapshot? best = null;
            double bestScore = double.MaxValue;
            const double xMarginExact = 1.0;

            // Candidati nelle cavità dei pezzi fissi, a sinistra del vecchio bordo
            // destro del pezzo. Con allowSameRightBand=true si ammette anche la fascia
            // verticale dove il pezzo si trovava prima.
            var candidatePoints = BuildHoleCandidatePoints(piece, fixedPieces, buffer)
                .Where(p => allowSameRightBand || p.X < oldRight - 1.0)
                .OrderBy(p => p.X).ThenBy(p => p.Y)
                .Take(1800)
                .ToList();

            var fixedGridLocal = new NestingSpatialGrid(fixedPieces, buffer);
            var anglesLocal = GetAllowedNestAngles(options);

            foreach (double angle in anglesLocal)
            {
                foreach (var pt in candidatePoints)
                {
                    // Abort and timeout restore the original pose and report failure, matching the
                    // freed-area search.
                    if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                    {
                        RestorePieceNestSnapshot(piece, original);
                        return false;
                    }
                    RestorePieceNestSnapshot(piece, original);
                    RotatePieceForNesting(piece, angle);
                    MovePieceLeftTopTo(piece, pt.X, pt.Y);

                    if (PieceOutsidePlacementArea(piece)) continue;
                    // The right cap has a 1 mm tolerance, the same as in the freed-area search.
                    if (piece.Bounds.Right > maxAllowedRight + xMarginExact) continue;

                    bool collision = false;
                    foreach (var other in fixedGridLocal.Query(piece.Bounds, buffer))
                    {
                        if (IsInvalidNestingPlacement(piece, other, buffer, false))
                        {
                            collision = true;
                            break;
                        }
                    }
                    if (collision) continue;

                    // Il punteggio premia la distanza dal vecchio bordo destro,
                    // poi la posizione; i pezzi sovrapposti in x con uno spazio
                    // verticale stretto verso un pezzo fisso pesano in più.
                    double rightGap = oldRight - piece.Bounds.Right;
                    double holeBonus = 0.0;
                    foreach (var other in fixedPieces)
                    {
                        double xOv = Math.Min(piece.Bounds.Right, other.Bounds.Right) - Math.Max(piece.Bounds.Left, other.Bounds.Left);
                        // A fixed piece counts only if the two overlap horizontally by at least
                        // 55% of the narrower width. For example, widths of 100 and 200 need 55 mm
                        // of overlap.
                        if (xOv < Math.Min(piece.Bounds.Width, other.Bounds.Width) * 0.55) continue;

                        double gap;
                        // Pieces that overlap vertically give no gap and are skipped.
                        if (piece.Bounds.Bottom <= other.Bounds.Top) gap = other.Bounds.Top - piece.Bounds.Bottom;
                        else if (other.Bounds.Bottom <= piece.Bounds.Top) gap = piece.Bounds.Top - other.Bounds.Bottom;
                        else continue;
                        // Each qualifying neighbour within buffer + 8 mm adds 2,500,000 to a score
                        // where lower wins, as much as shifting the right edge about 2.5 mm
                        // further out.
                        if (gap <= buffer + 8.0) holeBonus += 2500000.0;
                    }
                    double score =
                        -rightGap * 1000000.0 +
                        piece.Bounds.Right * 8000.0 +
                        piece.Bounds.Top * 250.0 +
                        piece.Bounds.Left +
                        holeBonus +
                        (Math.Abs(angle) < 0.1 ? 0 : 500);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = CapturePieceNestSnapshot(piece);
                    }
                }
            }

            if (best == null)
            {
                RestorePieceNestSnapshot(piece, original);
                return false;
            }

            // The winning pose is restored from its snapshot, because the piece is still at the
            // last trial position.
            RestorePieceNestSnapshot(piece, best);
            return true;
        }
    }
}
