/*
 * Finds positions for pieces inside the document's rectangular placement area, packs them toward
 * the area's origin, and parks unlocked pieces outside it. Candidate positions come from the edges
 * of pieces already placed. Each allowed angle and position is tried on the real piece and scored,
 * and the best pose is put back through snapshots. Compaction moves pieces in small fixed steps
 * toward lower X and Y and undoes any step that leaves the area margin or conflicts with another
 * piece under IsInvalidNestingPlacement. A throttled dispatcher callback redraws the view while
 * automatic nesting runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.Win32;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns top-left points where the moving piece fits fully inside the area, sorted by X then
    /// Y. An empty list means the document or piece is null, or nothing fits.
    /// </summary>
    private List<Point> BuildHoleCandidatePoints(IsoPiece movingPiece, List<IsoPiece> fixedPieces, double buffer)
    {
        var points = new List<Point>();
        if (_doc == null || movingPiece == null) return points;

        // The buffer is applied as a margin only on the left and top. The right and bottom limits
        // are the bare area edges.
        var originX = _doc.PlacementArea.OriginX + buffer;
        var originY = _doc.PlacementArea.OriginY + buffer;
        var maxX = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm;
        var maxY = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;
        var mw = Math.Max(0, movingPiece.Bounds.Width);
        var mh = Math.Max(0, movingPiece.Bounds.Height);

        // Final check on both axes together. The earlier per-axis filters cannot reject a pairing
        // that fails only in combination.
        void AddCandidate(double x, double y)
        {
            if (x < originX || y < originY || x + mw > maxX || y + mh > maxY) return;
            points.Add(new Point(x, y));
        }

        var xs = new List<double> { originX };
        var ys = new List<double> { originY };

        foreach (var fixedPiece in fixedPieces)
        {
            var b = fixedPiece.Bounds;
            if (b.IsEmpty) continue;

            // Posizioni che toccano lungo tutto il lato destro/sopra/sotto di un pezzo fisso.
            xs.Add(b.Left);
            xs.Add(b.Right + buffer);
            ys.Add(b.Top);
            ys.Add(b.Bottom + buffer);

            // Buchi diagonali/verticali utili quando il pezzo può stare davanti al pezzo fisso
            // mantenendo la buffer e senza restare bloccato dalla griglia grossolana.
            xs.Add(b.Left - mw - buffer);
            xs.Add(b.Right - mw);
            ys.Add(b.Top - mh - buffer);
            ys.Add(b.Bottom - mh);

            // Centro sopra/sotto: aiuta a usare buchi tra diagonali.
            xs.Add(b.Left + ((b.Width - mw) / 2.0));
            ys.Add(b.Top + ((b.Height - mh) / 2.0));

            // Micro-step attorno ai bordi del pezzo fisso.
            var step = Math.Max(0.1, Math.Min(0.5, Math.Max(buffer, 0.1)));
            xs.Add(b.Left - mw - step);
            xs.Add(b.Right + step);
            ys.Add(b.Top - mh - step);
            ys.Add(b.Bottom + step);
        }

        // Evitiamo migliaia di candidate inutili: tenendo gli angoli utili, restano qualche migliaio di punti.
        xs = xs.Where(x => x >= originX && x + mw <= maxX).Select(x => Math.Round(x, 2)).Distinct().OrderBy(x => x).Take(120).ToList();
        ys = ys.Where(y => y >= originY && y + mh <= maxY).Select(y => Math.Round(y, 2)).Distinct().OrderBy(y => y).Take(120).ToList();

        foreach (var x in xs)
        {
            foreach (var y in ys)
            {
                AddCandidate(x, y);
            }
        }

        // Adds the top and bottom rows and the left column separately. These are mostly duplicates
        // of grid points, which the final Distinct removes.
        foreach (var x in xs)
        {
            AddCandidate(x, originY);
            AddCandidate(x, maxY - mh);
        }

        foreach (var y in ys)
        {
            AddCandidate(originX, y);
        }

        return points
            .Distinct()
            .OrderBy(p => p.X)
            .ThenBy(p => p.Y)
            .ToList();
    }

    /// <summary>
    /// Rightmost edge among pieces inside the area. Returns OriginX when no piece is inside, and 0
    /// without a document.
    /// </summary>
    private double GetCurrentNestUsedRight()
    {
        if (_doc == null) return 0;
        var right = _doc.PlacementArea.OriginX;
        foreach (var piece in _doc.Pieces.Where(p => !PieceOutsidePlacementArea(p)))
        {
            right = Math.Max(right, piece.Bounds.Right);
        }
        return right;
    }

    /// <summary>
    /// Tries every allowed angle and every candidate position on the piece itself, moving and
    /// rotating it each time. On success the piece is left in the lowest-scoring valid pose and
    /// true is returned. Otherwise its entry pose is restored.
    /// </summary>
    private bool TryPlacePieceAdvanced(IsoPiece piece, List<IsoPiece> placedPieces, NestingOptions options, double buffer)
    {
        if (_doc == null) return false;

        var best = double.MaxValue;
        PieceNestSnapshot bestSnapshot = null;
        // Taken before any rotation so each angle starts from the same pose and turns don't
        // accumulate.
        var originalSnapshot = CapturePieceNestSnapshot(piece);

        var candidateXs = new List<double> { _doc.PlacementArea.OriginX };
        var candidateYs = new List<double> { _doc.PlacementArea.OriginY };

        foreach (var fixedPiece in placedPieces)
        {
            // These offsets use the piece's width and height as they are on entry, before any
            // rotation below.
            candidateXs.Add(fixedPiece.Bounds.Left - piece.Bounds.Width);
            candidateXs.Add(fixedPiece.Bounds.Right + buffer);
            candidateXs.Add(fixedPiece.Bounds.Left);
            candidateXs.Add(fixedPiece.Bounds.Right);

            candidateYs.Add(fixedPiece.Bounds.Top - piece.Bounds.Height);
            candidateYs.Add(fixedPiece.Bounds.Bottom + buffer);
            candidateYs.Add(fixedPiece.Bounds.Top);
            candidateYs.Add(fixedPiece.Bounds.Bottom);
        }

        candidateXs = candidateXs.Distinct().OrderBy(x => x).ToList();
        candidateYs = candidateYs.Distinct().OrderBy(y => y).ToList();
        // The spatial grid limits the collision test to placed pieces near the candidate bounds.
        // The packing score below still scans every placed piece.
        var nestGrid = new NestingSpatialGrid(placedPieces, buffer);

        foreach (var angle in GetAllowedNestAngles(options))
        {
            // Resets the pose before rotating, so the angle is absolute and not added to the
            // previous iteration's turn.
            RestorePieceNestSnapshot(piece, originalSnapshot);
            RotatePieceToAngle(piece, (int)angle);

            foreach (var y in candidateYs)
            {
                foreach (var x in candidateXs)
                {
                    MovePieceLeftTopTo(piece, x, y);
                    // Positions that leave the placement area are skipped before any collision
                    // work.
                    if (PieceOutsidePlacementArea(piece)) continue;

                    var collision = false;
                    foreach (var otherPiece in nestGrid.Query(piece.Bounds, bufferMm: buffer))
                    {
                        if (IsInvalidNestingPlacement(piece, otherPiece, buffer, false))
                        {
                            collision = true;
                            break;
                        }
                    }
                    if (collision) continue;

                    var pack = 0.0;
                    foreach (var otherPiece in placedPieces)
                    {
                        if (ReferenceEquals(otherPiece, piece)) continue;
                        var overlapWidth =
                            Math.Min(piece.Bounds.Right, otherPiece.Bounds.Right) -
                            Math.Max(piece.Bounds.Left, otherPiece.Bounds.Left);

                        // v1.1.28: privilegia incastri orizzontali, senza impacchettare troppa verticale.
                        if (overlapWidth >= Math.Min(piece.Bounds.Width, otherPiece.Bounds.Width) * 0.55)
                        {
                            double verticalGap;
                            if (piece.Bounds.Bottom <= otherPiece.Bounds.Top)
                                verticalGap = otherPiece.Bounds.Top - piece.Bounds.Bottom;
                            else if (otherPiece.Bounds.Bottom <= piece.Bounds.Top)
                                verticalGap = piece.Bounds.Top - otherPiece.Bounds.Bottom;
                            else
                                continue;
                            // Lower values win, so this raises the score of positions stacked
                            // close vertically. With buffer 2, a 7 mm gap is under 8 and adds
                            // 180000, which weighs as much as 180 mm of extra right extent.
                            if (verticalGap < buffer + 6) pack += 180000;
                        }
                    }

                    // One millimetre of right edge weighs as much as 1000 mm of bottom. Example:
                    // Right 200, Bottom 50 gives 200050, which beats Right 201, Bottom 0 at
                    // 201000.
                    var value = piece.Bounds.Right * 1000 + piece.Bounds.Bottom + pack;
                    if (value < best)
                    {
                        best = value;
                        // A snapshot is stored because the piece keeps moving during the search.
                        // The winning pose could not be read back from the piece afterwards.
                        bestSnapshot = CapturePieceNestSnapshot(piece);
                    }
                }
            }
        }

        if (bestSnapshot == null)
        {
            RestorePieceNestSnapshot(piece, originalSnapshot);
            return false;
        }

        RestorePieceNestSnapshot(piece, bestSnapshot);
        return true;
    }

    private void RotatePieceToAngle(IsoPiece piece, int angle)
    {
        // Normalises any integer into 0 to 359, so -90 becomes 270 and 450 becomes 90. Values
        // other than 0, 90, 180 or 270 leave the piece unchanged.
        angle = ((angle % 360) + 360) % 360;
        if (angle == 0) return;
        if (angle == 90) { RotatePiece90(piece); return; }
        if (angle == 180) { RotatePiece90(piece); RotatePiece90(piece); return; }
        if (angle == 270) { RotatePiece90(piece); RotatePiece90(piece); RotatePiece90(piece); }
    }

    private void RotatePiece90(IsoPiece piece)
    {
        RotatePiece(piece, 90);
    }

    /// <summary>
    /// Checks against every other piece inside the area with a zero buffer. Pieces outside the area
    /// never count.
    /// </summary>
    private bool PieceHasAnyCollision(IsoPiece piece)
    {
        if (_doc == null || piece == null) return false;
        foreach (var other in _doc.Pieces)
        {
            if (ReferenceEquals(other, piece)) continue;
            if (PieceOutsidePlacementArea(other)) continue;
            if (IsInvalidNestingPlacement(piece, other, 0, false)) return true;
        }
        return false;
    }

    /// <summary>
    /// Fine compaction: passes of 1 mm steps, then passes of 0.5 mm steps. Each step size allows at
    /// most 40 passes and ends early on a pass with no movement. Locked pieces and pieces outside
    /// the area stay put.
    /// </summary>
    private void MicroCompactLayout(double bufferMm)
    {
        if (_doc == null) return;
        foreach (var stepMm in new[] { 1.0, 0.5 })
        {
            var changed = true;
            var guard = 0;
            while (changed && guard++ < 40)
            {
                changed = false;
                // ToList fixes the order for the pass, so pieces moving mid-pass don't disturb the
                // enumeration. Each piece tries one step left, then one step toward lower Y.
                foreach (var piece in _doc.Pieces.Where(p => !p.Locked && !PieceOutsidePlacementArea(p)).OrderBy(p => p.Bounds.Left).ThenBy(p => p.Bounds.Top).ToList())
                {
                    if (TryMicroSlide(piece, -stepMm, 0, bufferMm)) changed = true;
                    if (TryMicroSlide(piece, 0, -stepMm, bufferMm)) changed = true;
                }
            }
        }
    }

    /// <summary>
    /// Moves the piece by one step and keeps the move only if it stays in the area and conflicts
    /// with no piece inside the area. Otherwise both offsets are restored and false is returned.
    /// </summary>
    private bool TryMicroSlide(IsoPiece piece, double dx, double dy, double bufferMm)
    {
        if (_doc == null || piece == null) return false;
        var oldX = piece.OffsetX;
        var oldY = piece.OffsetY;
        piece.Move(dx, dy);
        // The buffer margin applies only at the left and top edges. The right and bottom edges are
        // checked against the bare area.
        bool invalid = piece.Bounds.Left < _doc.PlacementArea.OriginX + Math.Max(0, bufferMm)
                       || piece.Bounds.Top < _doc.PlacementArea.OriginY + Math.Max(0, bufferMm)
                       || piece.Bounds.Right > _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm
                       || piece.Bounds.Bottom > _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;
        if (!invalid)
        {
            foreach (var other in _doc.Pieces)
            {
                if (ReferenceEquals(other, piece)) continue;
                if (PieceOutsidePlacementArea(other)) continue;
                if (IsInvalidNestingPlacement(piece, other, bufferMm, false)) { invalid = true; break; }
            }
        }
        if (invalid) { piece.OffsetX = oldX; piece.OffsetY = oldY; return false; }
        return true;
    }

    /// <summary>
    /// Moves each unlocked piece, from the smallest Top up, in 2 mm steps toward lower Y until the
    /// next step fails. The other pieces checked here include those outside the area.
    /// </summary>
    private void CompactLayoutVertically(double bufferMm)
    {
        if (_doc == null) return;

        foreach (var piece in _doc.Pieces.Where(p => !p.Locked).OrderBy(p => p.Bounds.Top).ToList())
        {
            var moved = true;
            while (moved)
            {
                moved = false;
                var oldY = piece.OffsetY;
                piece.Move(0, -2.0);

                var invalid = piece.Bounds.Top < _doc.PlacementArea.OriginY + Math.Max(0, bufferMm);
                if (!invalid)
                {
                    foreach (var other in _doc.Pieces)
                    {
                        if (ReferenceEquals(other, piece)) continue;
                        if (IsInvalidNestingPlacement(piece, other, bufferMm, false))
                        {
                            invalid = true;
                            break;
                        }
                    }
                }

                if (invalid)
                    piece.OffsetY = oldY;
                else
                    moved = true;
            }
        }
    }

    /// <summary>
    /// Repeats full passes until no unlocked piece moves. Each piece in a pass slides all the way
    /// left, then all the way toward lower Y. The redraw is skipped while automatic nesting runs.
    /// </summary>
    private void CompactLayout(double bufferMm)
    {
        if (_doc == null) return;

        var changed = true;
        while (changed)
        {
            changed = false;

            foreach (var piece in _doc.Pieces.Where(p => !p.Locked).OrderBy(p => p.Bounds.Left).ThenBy(p => p.Bounds.Top).ToList())
            {
                if (SlidePieceLeft(piece, bufferMm)) changed = true;
                if (SlidePieceDown(piece, bufferMm)) changed = true;
            }
        }

        if (!_isAutoNesting)
        {
            UpdateAllCollisions();
            Redraw();
        }
    }

    /// <summary>
    /// Slides in 2 mm steps until a step leaves the left margin or conflicts with any other piece.
    /// The piece can therefore stop up to just under 2 mm short of contact. Returns whether at
    /// least one step was kept.
    /// </summary>
    private bool SlidePieceLeft(IsoPiece piece, double bufferMm)
    {
        if (_doc == null) return false;
        var moved = false;

        while (true)
        {
            var oldX = piece.OffsetX;
            piece.Move(-2.0, 0);

            var invalid = piece.Bounds.Left < _doc.PlacementArea.OriginX + Math.Max(0, bufferMm);
            if (!invalid)
            {
                foreach (var other in _doc.Pieces)
                {
                    if (ReferenceEquals(other, piece)) continue;
                    if (IsInvalidNestingPlacement(piece, other, bufferMm, false))
                    {
                        invalid = true;
                        break;
                    }
                }
            }

            if (invalid)
            {
                piece.OffsetX = oldX;
                break;
            }

            moved = true;
        }

        return moved;
    }

    /// <summary>
    /// Same stepping as SlidePieceLeft, but decreasing Y and bounded by the top margin at OriginY
    /// plus buffer.
    /// </summary>
    private bool SlidePieceDown(IsoPiece piece, double bufferMm)
    {
        if (_doc == null) return false;
        var moved = false;

        while (true)
        {
            var oldY = piece.OffsetY;
            piece.Move(0, -2.0);

            var invalid = piece.Bounds.Top < _doc.PlacementArea.OriginY + Math.Max(0, bufferMm);
            if (!invalid)
            {
                foreach (var other in _doc.Pieces)
                {
                    if (ReferenceEquals(other, piece)) continue;
                    if (IsInvalidNestingPlacement(piece, other, bufferMm, false))
                    {
                        invalid = true;
                        break;
                    }
                }
            }

            if (invalid)
            {
                piece.OffsetY = oldY;
                break;
            }

            moved = true;
        }

        return moved;
    }

    private void MoveUnlockedPiecesOutsidePlacement()
    {
        if (_doc == null) return;

        // Fallback conservativo: usa una zona temporanea a destra della zona utile.
        var startX = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 300;
        var startY = _doc.PlacementArea.OriginY;
        var x = startX;
        var y = startY;
        var columnWidth = 0.0;

        // Locked pieces keep their position. Every unlocked piece is moved, including any already
        // inside the area.
        foreach (var piece in _doc.Pieces.Where(p => !p.Locked))
        {
            MovePieceLeftTopTo(piece, x, y);
            y += piece.Bounds.Height + 50;
            columnWidth = Math.Max(columnWidth, piece.Bounds.Width);
            // The piece that crosses the area height stays in the current column, and the next one
            // starts a new column. Example: with height 1000 and pieces 400 tall, they sit at Y 0,
            // 450 and 900, then the fourth goes to a new column.
            if (y > _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm)
            {
                y = startY;
                x += columnWidth + 100;
                columnWidth = 0;
            }
        }

        Log(LocalizationService.T("Nesting: pezzi non bloccati preparati per il piazzamento automatico."));
    }

    /// <summary>
    /// Queues a redraw on the UI dispatcher. Unless forced, it skips the request within 1500 ms of
    /// the last one or while one is still queued. Forcing bypasses both checks.
    /// </summary>
    private void RequestAutoNestUiRefresh(bool force)
    {
        if (_doc == null) return;
        if (!_autoNestUiCallbacksEnabled) return;
        if (_lockedSuppressTrialUiRefresh912) return;

        var now = DateTime.Now;
        if (!force && (now - _lastAutoNestUiRefresh).TotalMilliseconds < 1500) return;
        if (_autoNestUiRefreshQueued && !force) return;

        _lastAutoNestUiRefresh = now;
        _autoNestUiRefreshQueued = true;
        // Flags are checked again when the callback runs, because callbacks may have been disabled
        // while it waited in the queue.
        var callbackWasEnabledWhenQueued = _autoNestUiCallbacksEnabled;

        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (!callbackWasEnabledWhenQueued || !_autoNestUiCallbacksEnabled) return;
                if (_lockedSuppressTrialUiRefresh912) return;
                RedrawParkingShelf();
                Redraw();
            }
            catch { /* il refresh è solo visivo */ }
            finally
            {
                // Cleared in finally so that an early return or a failed redraw never blocks later
                // requests.
                _autoNestUiRefreshQueued = false;
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
