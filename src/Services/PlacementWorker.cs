/*
 * Translates pieces in a session and then accepts or rejects their new positions as a batch. The
 * worker owns two pieces of state: the last accepted offsets of every session piece, and the set
 * of pieces moved since the last acceptance. The caller supplies delegates for bounds, area,
 * collision, exempt pairs and redraw. TryApplyWorldMove may be called many times. Each call
 * changes offsets at once, and only a later AddOrUpdateSession decides whether the batch stands.
 */
using PriveVia.Models;
using System;
using System.Collections.Generic;
using System.Windows;

namespace PriveVia.Services
{
    // PATCH 943: applica uno spostamento nel mondo ai pezzi di una sessione mantenendo
    // l'invariante (clamp nell'area, pezzo sporco, invalidazione) e rifiuta le mosse illegittime.
    // AddOrUpdateSession controlla i pezzi sporchi contro il resto del documento: se validi
    // la loro posa diventa quella accettata della sessione, altrimenti tornano all'ultima accettata.
    public sealed class PlacementWorker
    {
        private readonly IsoDocument _document;
        private readonly double _bufferMm;
        private readonly Func<IsoPiece, Rect> _boundsOf;
        private readonly Func<IsoPiece, Rect> _areaFor;
        private readonly Func<IsoPiece, IsoPiece, double, bool> _isInvalidPlacement;
        private readonly Func<IsoPiece, IsoPiece, bool> _isExemptPair;
        private readonly Action _invalidate;
        /// <summary>
        /// Session membership decides both which pieces may move and which are skipped as collision
        /// partners, so session pieces are never tested against one another.
        /// </summary>
        private readonly Dictionary<IsoPiece, (double X, double Y)> _session = new Dictionary<IsoPiece, (double X, double Y)>();
        /// <summary>
        /// A set, so a piece moved several times is validated and committed once.
        /// </summary>
        private readonly HashSet<IsoPiece> _dirty = new HashSet<IsoPiece>();

        // normalizeAngle: il worker fa solo traslazioni, l'angolo dei pezzi non cambia.
        public PlacementWorker(
            IsoDocument document,
            double bufferMm,
            IEnumerable<IsoPiece> sessionPieces,
            Func<IsoPiece, Rect> boundsOf,
            Func<double, double> normalizeAngle,
            Func<IsoPiece, Rect> areaFor,
            Func<IsoPiece, IsoPiece, double, bool> isInvalidPlacement,
            Func<IsoPiece, IsoPiece, bool> isExemptPair,
            Action invalidate)
        {
            _document = document;
            // A negative buffer is treated as zero.
            _bufferMm = Math.Max(0, bufferMm);
            _boundsOf = boundsOf;
            _areaFor = areaFor;
            _isInvalidPlacement = isInvalidPlacement;
            _isExemptPair = isExemptPair;
            _invalidate = invalidate;

            // The offsets at construction become the first accepted pose; null entries are
            // ignored.
            foreach (IsoPiece piece in sessionPieces)
            {
                if (piece != null)
                    _session[piece] = (piece.OffsetX, piece.OffsetY);
            }
        }

        public bool TryApplyWorldMove(IsoPiece piece, double deltaX, double deltaY, bool clampToArea, out string reason)
        {
            reason = string.Empty;
            if (piece == null || !_session.ContainsKey(piece))
            {
                reason = "pezzo-fuori-sessione";
                return false;
            }

            if (piece.Locked)
            {
                reason = "pezzo-bloccato";
                return false;
            }

            if (clampToArea)
            {
                // Il clamp accorcia la mossa fino al bordo dell'area, mai la inverte.
                Rect area = _areaFor(piece);
                Rect b = _boundsOf(piece);
                if (!area.IsEmpty && !b.IsEmpty)
                {
                    // The clamp never reverses a move or pushes a piece back inside. With
                    // area.Left 0, b.Left 3 and deltaX -5, Min(0, -3) is -3, so the piece stops at
                    // the edge. With b.Left already at -2, Min(0, 2) is 0, so the move becomes 0.
                    // A zero delta takes the second branch and stays 0.
                    deltaX = deltaX < 0
                        ? Math.Max(deltaX, Math.Min(0, area.Left - b.Left))
                        : Math.Min(deltaX, Math.Max(0, area.Right - b.Right));
                    deltaY = deltaY < 0
                        ? Math.Max(deltaY, Math.Min(0, area.Top - b.Top))
                        : Math.Min(deltaY, Math.Max(0, area.Bottom - b.Bottom));
                }
            }

            // This also rejects a zero move requested without clamping.
            if (Math.Abs(deltaX) < 1e-9 && Math.Abs(deltaY) < 1e-9)
            {
                reason = "mossa-nulla-dopo-clamp";
                return false;
            }

            // The offset changes before any validation, so a piece can sit in an illegal place
            // until AddOrUpdateSession runs.
            piece.OffsetX += deltaX;
            piece.OffsetY += deltaY;
            _dirty.Add(piece);
            _invalidate();
            return true;
        }

        public bool AddOrUpdateSession(bool rollbackOnConflict, out int checkedPairs, out string reason)
        {
            checkedPairs = 0;
            reason = string.Empty;

            // The scan stops at the first failure, and a non-empty reason is the failure flag;
            // with no dirty pieces the call succeeds with zero pairs.
            foreach (IsoPiece piece in _dirty)
            {
                Rect b = _boundsOf(piece);
                Rect area = _areaFor(piece);
                // Empty piece bounds always fail; an empty area skips the area test; the 1e-6
                // margin tolerates rounding at the edge.
                if (b.IsEmpty ||
                    (!area.IsEmpty && (b.Left < area.Left - 1e-6 || b.Top < area.Top - 1e-6 || b.Right > area.Right + 1e-6 || b.Bottom > area.Bottom + 1e-6)))
                {
                    reason = "fuori-area: " + piece.Name;
                    break;
                }

                foreach (IsoPiece other in _document.Pieces)
                {
                    // The piece itself is in the session, so it is skipped here too. checkedPairs
                    // counts only pairs actually tested before any failure.
                    if (other == null || _session.ContainsKey(other) || _isExemptPair(piece, other))
                        continue;

                    checkedPairs++;
                    if (_isInvalidPlacement(piece, other, _bufferMm))
                    {
                        reason = "collisione: " + piece.Name + " <-> " + other.Name;
                        break;
                    }
                }

                if (reason.Length > 0)
                    break;
            }

            // Commit: the current offsets become the accepted pose.
            if (reason.Length == 0)
            {
                foreach (IsoPiece piece in _dirty)
                    _session[piece] = (piece.OffsetX, piece.OffsetY);
                _dirty.Clear();
                return true;
            }

            // Without rollback the pieces keep their positions and stay dirty, so the next call
            // checks them again; redraw is only requested when offsets are restored.
            if (rollbackOnConflict)
            {
                foreach (IsoPiece piece in _dirty)
                {
                    piece.OffsetX = _session[piece].X;
                    piece.OffsetY = _session[piece].Y;
                }
                _dirty.Clear();
                _invalidate();
            }

            return false;
        }
    }
}
