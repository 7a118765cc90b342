/*
 * Finishes an automatic nesting run. It resizes the placement area to the length actually used,
 * moves unplaced pieces to the parking shelf, optionally runs a zero-buffer refine that nudges
 * pieces left and up in shrinking steps, and logs gap diagnostics. Helpers apply experimental
 * engine placements and can rigidly shift the applied pieces by at most 0.25 mm to satisfy the
 * strict boundary. Pieces listed in _parkingShelfPieces are left out of most counts and checks.
 * The refine captures a document snapshot first and restores it when its final validation fails or
 * an exception is thrown. Strategy-name predicates classify strategies by prefix and by whether
 * "OnlyPending" appears in the name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;
using WpfVector = System.Windows.Vector;

namespace PriveVia;

public partial class MainWindow : Window
{

    /// <summary>
    /// Takes the world bounds envelope of every unlocked, non-shelf piece and computes the range of
    /// rigid translations that keeps it inside the placement area. It picks the translation nearest
    /// zero, rejects any axis needing more than 0.25 mm, applies the shift to all candidates, and
    /// re-checks each piece with the strict test. Example: area Left 0 and Right 1000 with envelope
    /// minX -0.1 and maxX 900 gives the range [0.1, 100], so shiftX = 0.1. On any failure, offsets
    /// and outputs end at their starting state and failure holds a message.
    /// </summary>
    private bool TryFinalizeExperimentalAppliedBoundaryStrict(out int shiftedPieces, out double shiftX, out double shiftY, out string failure) {
		shiftedPieces = 0;
		shiftX = 0.0;
		shiftY = 0.0;
		failure = string.Empty;
		if (_doc == null) {
			failure = "documento non disponibile";
			return false;
		}
		Rect area = GetPlacementAreaRect();
		if (area.IsEmpty) {
			failure = "area piazzato vuota";
			return false;
		}
		// A null shelf list is treated as empty, so every unlocked piece becomes a candidate.
		var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new System.Collections.Generic.List<IsoPiece>());
		var candidates = _doc.Pieces.Where(piece => piece != null && !piece.Locked && !shelfSet.Contains(piece)).ToList();
		// Returns the value of smallest magnitude in [minimum, maximum]. [0.1, 100] gives 0.1,
		// [-5, -0.2] gives -0.2, and [-3, 4] gives 0, meaning that axis already fits.
		double ClosestToZero(double minimum, double maximum) {
			if (minimum > 0.0) {
				return minimum;
			}
			if (maximum < 0.0) {
				return maximum;
			}
			return 0.0;
		}
		if (candidates.Count == 0) {
			failure = "nessun pezzo applicato";
			return false;
		}
		double minX = double.PositiveInfinity;
		double minY = double.PositiveInfinity;
		double maxX = double.NegativeInfinity;
		double maxY = double.NegativeInfinity;
		foreach (IsoPiece piece in candidates) {
			Rect b = ComputePieceBoundsWorld(piece);
			// A single piece with empty bounds aborts the method before any offset has changed.
			if (b.IsEmpty) {
				failure = "bounds vuoti per " + piece.Name;
				return false;
			}
			minX = Math.Min(minX, b.Left);
			minY = Math.Min(minY, b.Top);
			maxX = Math.Max(maxX, b.Right);
			maxY = Math.Max(maxY, b.Bottom);
		}
		// minimumDx is the shift that puts the envelope's left edge on the area's left edge, and
		// maximumDx is the largest shift before its right edge passes the area's right edge. The
		// vertical pair works the same way.
		double minimumDx = area.Left - minX;
		double maximumDx = area.Right - maxX;
		double minimumDy = area.Top - minY;
		double maximumDy = area.Bottom - maxY;
		// If the envelope is wider than the area the interval is empty, and no shift can fit it.
		// The 1e-6 slack absorbs floating-point noise when the span equals the area width.
		if (minimumDx > maximumDx + 1e-6) {
			failure = $"envelope orizzontale non contenibile: " + $"span={maxX - minX:0.###} mm, area={area.Width:0.###} mm";
			return false;
		}
		if (minimumDy > maximumDy + 1e-6) {
			failure = $"envelope verticale non contenibile: " + $"span={maxY - minY:0.###} mm, area={area.Height:0.###} mm";
			return false;
		}
		shiftX = ClosestToZero(minimumDx, maximumDx);
		shiftY = ClosestToZero(minimumDy, maximumDy);
		// The 0.250001 threshold still accepts a shift of exactly 0.25 mm despite rounding. A
		// larger correction is reported as a failure with nothing moved.
		if (Math.Abs(shiftX) > 0.250001 || Math.Abs(shiftY) > 0.250001) {
			failure = $"traslazione rigida oltre limite: " + $"dx={shiftX:0.###}, dy={shiftY:0.###} mm";
			return false;
		}
		// Shifts below 1e-6 are not applied, so shiftedPieces stays 0 and the revert below is
		// skipped. The out values still carry the tiny computed shift on success.
		if (Math.Abs(shiftX) > 1e-6 || Math.Abs(shiftY) > 1e-6) {
			foreach (IsoPiece piece in candidates) {
				piece.OffsetX += shiftX;
				piece.OffsetY += shiftY;
			}
			shiftedPieces = candidates.Count;
		}
		// The strict per-piece test can reject a piece even when the bounds envelope fits, so
		// every candidate is checked after the shift.
		IsoPiece? invalid = candidates.FirstOrDefault(PieceOutsidePlacementAreaManualStrict);
		if (invalid != null) {
			// Subtracting the same shift returns each offset to its prior value. The outputs are
			// then zeroed so the caller sees no change.
			if (shiftedPieces > 0) {
				foreach (IsoPiece piece in candidates) {
					piece.OffsetX -= shiftX;
					piece.OffsetY -= shiftY;
				}
			}
			Rect b = ComputePieceBoundsWorld(invalid);
			failure = $"bordo strict ancora non valido per {invalid.Name}: " + $"({b.Left:0.###},{b.Top:0.###})-" + $"({b.Right:0.###},{b.Bottom:0.###})";
			shiftedPieces = 0;
			shiftX = 0.0;
			shiftY = 0.0;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Rotation is applied to the piece geometry first, about its local origin, and then the
	/// offsets are overwritten with the placement values rather than added to. Because the rotation
	/// changes the stored geometry, applying the same placement twice rotates the piece twice.
	/// </summary>
	private void ApplyExperimentalPlacementWithEngineTransform(IsoPiece piece, ExperimentalPiecePlacement placement) {
		if (piece == null || placement == null) {
			return;
		}
		double angle = NormalizeAngle(placement.RotationDeg);
		if (Math.Abs(angle) > 0.0001) {
			RotatePieceAroundLocalOriginForExperimental(piece, angle);
		}
		piece.OffsetX = placement.OffsetX;
		piece.OffsetY = placement.OffsetY;
	}

	/// <summary>
	/// Rotates every geometric point of the piece counterclockwise in place with the standard 2D
	/// rotation matrix. At 90°, (10, 0) becomes (0, 10). Notch and label angles are advanced by the
	/// same amount and normalized. Holes keep their size and only their centers move.
	/// </summary>
	private void RotatePieceAroundLocalOriginForExperimental(IsoPiece piece, double angleDeg) {
		double rad = angleDeg * Math.PI / 180.0;
		double cos = Math.Cos(rad);
		double sin = Math.Sin(rad);
		IsoPoint RotateLocal(IsoPoint p) {
			// Null, NaN or infinite points are returned unchanged, so malformed coordinates pass
			// through without raising.
			if (p == null || double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) {
				return p;
			}
			return new IsoPoint(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
		}
		// Contour entries are replaced by index with new IsoPoint instances, so the list keeps its
		// length and order.
		for (int i = 0; i < piece.Contour.Count; i++) {
			piece.Contour[i] = RotateLocal(piece.Contour[i]);
		}
		foreach (IsoNotch notch in piece.Notches) {
			notch.Position = RotateLocal(notch.Position);
			if (notch.EndPosition != null) {
				notch.EndPosition = RotateLocal(notch.EndPosition);
			}
			notch.AngleDeg = NormalizeAngle(notch.AngleDeg + angleDeg);
		}
		foreach (IsoHole hole in piece.Holes) {
			hole.Center = RotateLocal(hole.Center);
		}
		foreach (IsoSegment seg in piece.Segments) {
			if (seg.A != null) {
				seg.A = RotateLocal(seg.A);
			}
			if (seg.B != null) {
				seg.B = RotateLocal(seg.B);
			}
		}
		foreach (IsoLabel label in piece.Labels) {
			if (label.Position != null) {
				label.Position = RotateLocal(label.Position);
			}
			label.AngleDeg = NormalizeAngle(label.AngleDeg + angleDeg);
		}
	}

	/// <summary>
	/// Maps an angle into [0, 360) by repeated addition or subtraction. For example, -90 becomes
	/// 270 and 725 becomes 5. NaN fails both comparisons and is returned as-is.
	/// </summary>
	private double NormalizeAngle(double a) {
		while (a < 0) {
			a += 360;
		}
		while (a >= 360) {
			a -= 360;
		}
		return a;
	}

    /// <summary>
    /// Pushes the current attempt number and consumption to the progress window only while it is
    /// visible. The attempt shown is at least 1, and any exception is swallowed so a UI failure
    /// does not interrupt nesting.
    /// </summary>
    private void UpdateAutoNestProgressWindowStats()
    {
        try {
            if (_nestingProgressWindow is { IsVisible: true })
            {
                int attempt = Math.Max(1, _autoNestProgressAttempt);
                double consumption = _autoNestProgressConsumption;
                _nestingProgressWindow.UpdateAttemptStats(attempt, consumption);
            }
        }
        catch { }
    }

	/// <summary>
	/// Counts pieces that are neither on the shelf nor outside the area and measures used length
	/// from the area origin to the farthest right edge. Consumption is the summed bounds area
	/// divided by length times height. Example: pieces of 100x50 and 200x50, origin 0, rightmost
	/// edge 300 and height 100 give 15000 / 30000 = 50%.
	/// </summary>
	private void UpdateAutoNestStats() {
		if (_doc == null) {
			return;
		}
		int placed = 0;
		// Starting at the origin makes the length 0 when nothing is placed, and the guard then
		// reports 0% consumption.
		double maxRight = _doc.PlacementArea.OriginX;
		HashSet<IsoPiece> shelfSetS = new HashSet<IsoPiece>(_parkingShelfPieces);
		foreach (IsoPiece piece in _doc.Pieces) {
			// PATCH 916 (#2): conteggio uniforme con PATCH 913 -- escludiamo sia i pezzi in mensola sia quelli
			// che stanno ancora fuori dall'area di piazzamento, altrimenti il pannello AutoNest mostra il totale
			// e non i soli pezzi dentro l'area.
			if (shelfSetS.Contains(piece) || PieceOutsidePlacementArea(piece)) {
				continue;
			}
			placed++;
			maxRight = Math.Max(maxRight, piece.Bounds.Right);
		}
		double lengthMm = maxRight - _doc.PlacementArea.OriginX;
		// A zero or negative length-times-height product yields 0 instead of dividing by it.
		double consumedPercent = lengthMm * _doc.PlacementArea.HeightMm <= 0 ? 0 : _doc.Pieces.Where(p => !shelfSetS.Contains(p) && !PieceOutsidePlacementArea(p)).Sum(p => p.Bounds.Width * p.Bounds.Height) / (lengthMm * _doc.PlacementArea.HeightMm) * 100.0;
		Log(string.Format(LocalizationService.T("Nesting: piazzati={0}  lunghezza={1:F0} mm  consumo={2:F1}%"), placed, lengthMm, consumedPercent));
	}

	/// <summary>
	/// Shrinks or keeps the sheet width to fit the placed pieces, restores the original height, and
	/// updates the text boxes. It then settles the parking shelf, runs the zero-buffer refine
	/// unless the locked final route applies, and always ends with the gap diagnostics.
	/// </summary>
	private void FinalizeAutoNest() {
		if (_doc == null) {
			return;
		}
		double usedMaxRight = _doc.PlacementArea.OriginX;
		bool hasPieces = false;
		var shelfSetF = new HashSet<IsoPiece>(_parkingShelfPieces);
		foreach (IsoPiece p in _doc.Pieces) {
			// PATCH 916 (#11): escluso anche pezzi ancora fuori area, instabili a fine run;
			// conteggio e larghezza foglio coerenti con gli escludi PATCH 913/916.
			if (shelfSetF.Contains(p) || PieceOutsidePlacementArea(p)) {
				continue;
			}
			hasPieces = true;
			usedMaxRight = Math.Max(usedMaxRight, p.Bounds.Right);
		}
		// PATCH 903: il nuovo limite non puo' essere inferiore alla larghezza
		// originale preparata dall'utente, quindi i pezzi non piazzati vanno in parcheggio.
		double fittedWidth = hasPieces ? Math.Max(_originalPlacementWidth, usedMaxRight - _doc.PlacementArea.OriginX) : _originalPlacementWidth;
		_doc.PlacementArea.WidthMm = fittedWidth;
		// PATCH 905: l'altezza torna sempre a quella originale catturata prima dell'AutoNest.
		_doc.PlacementArea.HeightMm = _originalPlacementHeight;
		// Invariant culture keeps '.' as the decimal separator in the boxes whatever the system
		// locale is.
		PlacementWidthBox.Text = _doc.PlacementArea.WidthMm.ToString("0.##", CultureInfo.InvariantCulture);
		PlacementHeightBox.Text = _doc.PlacementArea.HeightMm.ToString("0.##", CultureInfo.InvariantCulture);
		// PATCH 908: parcheggio separato — i pezzi non piazzati vanno in una riga destra/sopra il layout
		// (uno dopo l'altro, numerati sul bordo destro), NON scatenano così l'allargamento del foglio.
		if (_lastAutoNestUnplaced > 0 && _parkingShelfPieces.Count == 0) {
			MoveAutoNestUnplacedPiecesToParkingShelf();
		} else {
			_autoNestUnplacedPieces = new List<IsoPiece>(_parkingShelfPieces);
			try {
				RedrawParkingShelf();
				ParkingShelfPanel.Visibility = _parkingShelfPieces.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
			} catch (Exception ex) {
				Log("Nesting parking shelf finalize warning: " + ex.Message);
			}
		}
		if (IsLockedFinalRoute937()) {
			Log("PATCH 937 LOCKED FINAL REFINE: zero-buffer refine finale saltato con pezzi bloccati; mantengo la best hard-valid e proseguo con validazione finale.");
		} else {
			// PATCH 947 FIX TIMER DISCARD: misura il refine finale per sapere quanto costa.
			var swFinalRefine = Stopwatch.StartNew();
			// The parameterless overload runs with no piece-count limit and an unlimited time
			// budget.
			RunZeroBufferFinalNestingRefine();
			LogLockedFinalTrace937($"zero-buffer refine END ms={swFinalRefine.ElapsedMilliseconds}");
		}
		// The diagnostics run on both branches, after the refine or after skipping it.
		var swFinalGaps = Stopwatch.StartNew();
		LogFinalNestingGapDiagnostics("auto-final");
		LogLockedFinalTrace937($"gap diagnostics END ms={swFinalGaps.ElapsedMilliseconds}");
	}

	/// <summary>
	/// Passes isExperimental false, so refineBudgetSeconds stays infinite and the 50-piece cutoff
	/// is not applied.
	/// </summary>
	private void RunZeroBufferFinalNestingRefine() {
        RunZeroBufferFinalNestingRefine(false, TimeSpan.MaxValue);
    }

    private void RunZeroBufferFinalNestingRefine(bool isExperimental, TimeSpan remainingTotalBudget)
    {
        if (_doc == null) return;
        // The refine only acts when the configured buffer is effectively zero (≤ 0.001). Negative
        // settings are clamped to 0.
        double postBuffer = Math.Max(0, _settings?.NestingBufferMm ?? 0);
        if (postBuffer > 0.001) return;
        int pieceCountPre = _doc.Pieces.Count(p => p != null && !PieceOutsidePlacementArea(p));
        double refineBudgetSeconds = double.PositiveInfinity;
        if (isExperimental)
        {
            // PATCH 943: esclude i layout con molti pezzi (>= MaxUndoStates 50).
            // Per tutti gli altri casi rispetta SEMPRE il budget globale del run.
            if (pieceCountPre >= 50)
            {
                LogNestingDiagnostic($"Nesting zero-buffer refine PATCH 305: saltato automaticamente, pezzi={pieceCountPre} (limite=50).");
                return;
            }
            // The budget is the smaller of 5 s and the remaining run time. A remainder of 3.2 s
            // gives 3.2, a remainder of 12 s gives 5, and anything under 0.1 s skips the refine.
            refineBudgetSeconds = Math.Min(5.0, Math.Max(0, remainingTotalBudget.TotalSeconds));
            if (refineBudgetSeconds < 0.1)
            {
                LogNestingDiagnostic($"Nesting zero-buffer refine PATCH 305: saltato, budget totale esaurito (residuo={refineBudgetSeconds:0.000}s).");
                return;
            }
        }
        string perfectReason;
        if (IsZeroBufferNestingRefineAlreadyPerfect(out perfectReason))
        {
            LogNestingDiagnostic("Nesting zero-buffer refine: non necessario, layout già a contatto reale (" + perfectReason + ").");
            return;
        }
        // The snapshot is taken before any move and is the single restore point for rollback and
        // exceptions.
        var snapshot = CaptureNestDocumentSnapshot();
        int acceptedMoves = 0;
        int attemptedMoves = 0;
        int attemptsWithoutImprovement = 0;
        string stopReason = string.Empty;
        var refineWatch = Stopwatch.StartNew();
        bool IsRefineTimeExpired()
        {
            return refineWatch.Elapsed.TotalSeconds >= refineBudgetSeconds;
        }
        // Each attempt builds a fresh PlacementWorker for just this piece, applies the world move,
        // and then updates the session. A false from either call counts the move as rejected.
        // attemptedMoves is only incremented when the time budget has not expired.
        bool TryRefineMove(IsoPiece piece, double deltaX, double deltaY)
        {
            if (IsRefineTimeExpired()) return false;
            attemptedMoves++;
            // PATCH 943: worker gestisce l'invariante (clamp + dirty + invalidate) e rifiuta diretto le mosse illegittime.
            var worker = new Services.PlacementWorker(
                _doc,
                postBuffer,
                new[] { piece },
                ComputePieceBoundsWorld,
                NormalizeAngle,
                _ => GetPlacementAreaRect(),
                (a, b, c) => IsInvalidNestingPlacement(a, b, c, false),
                (a, b) => AreSameButterflyPair(a, b),
                () => { });
            if (!worker.TryApplyWorldMove(piece, deltaX, deltaY, true, out var reason))
                return false;
            if (!worker.AddOrUpdateSession(true, out _, out _))
                return false;
            acceptedMoves++;
            return true;
        }
        try
        {
            // Steps go from coarse to fine, so each finer step starts from the position the
            // coarser steps reached.
            double[] steps = { 0.10, 0.05, 0.02, 0.01 };
            foreach (double step in steps)
            {
                if (IsRefineTimeExpired()) break;
                bool improvedInThisStep = true;
                int guard = 0;
                // Passes repeat at the current step while any piece moved, up to 120 passes per
                // step, and stop early when the budget expires.
                while (improvedInThisStep && guard++ < 120 && !IsRefineTimeExpired())
                {
                    improvedInThisStep = false;
                    // Pieces are ordered by left edge and then top edge, and the list is
                    // materialized so moves made during the pass do not change the enumeration.
                    // Only negative deltas are tried, pulling pieces toward the left and top.
                    foreach (var piece in _doc.Pieces.Where(p => p != null && !PieceOutsidePlacementArea(p)).OrderBy(p => p.Bounds.Left).ThenBy(p => p.Bounds.Top).ToList())
                    {
                        if (IsRefineTimeExpired()) break;
                        if (TryRefineMove(piece, -step, 0.0)) improvedInThisStep = true;
                        if (IsRefineTimeExpired()) break;
                        if (TryRefineMove(piece, 0.0, -step)) improvedInThisStep = true;
                    }
                }
            }
            // Final validation: every non-shelf piece must pass the strict area test, and every
            // other non-butterfly pair must be neither an invalid placement nor overlapping within
            // the final hard-validation buffer. A null piece counts as invalid.
            bool invalid = false;
            var shelfSetR = new HashSet<IsoPiece>(_parkingShelfPieces ?? new System.Collections.Generic.List<IsoPiece>());
            for (int i = 0; i < _doc.Pieces.Count && !invalid; i++)
            {
                IsoPiece pa = _doc.Pieces[i];
                if (pa != null && shelfSetR.Contains(pa)) continue;
                if (pa == null || PieceOutsidePlacementAreaManualStrict(pa)) { invalid = true; break; }
                for (int j = i + 1; j < _doc.Pieces.Count; j++)
                {
                    IsoPiece pb = _doc.Pieces[j];
                    if (pb == null || shelfSetR.Contains(pb) || AreSameButterflyPair(pa, pb)) continue;
                    if (IsInvalidNestingPlacement(pa, pb, 0.0, false) || PiecesOverlapWithBuffer(pa, pb, GetFinalHardValidationBufferMm()))
                    {
                        invalid = true;
                        break;
                    }
                }
            }
            // Restoring the snapshot discards every accepted move, not only the one that broke
            // validity.
            if (invalid)
            {
                RestoreNestDocumentSnapshot(snapshot);
                if (acceptedMoves > 0)
                    LogNestingDiagnostic($"Nesting zero-buffer refine: rollback, micro-mosse tentate={acceptedMoves}, soluzione precedente ripristinata.");
                else
                    LogNestingDiagnostic("Nesting zero-buffer refine: non applicato, soluzione precedente mantenuta.");
                return;
            }
            if (acceptedMoves > 0) {
                string timing = string.IsNullOrEmpty(stopReason) ? "completato" : $"stop={stopReason}";
                LogNestingDiagnostic($"Nesting zero-buffer refine: micro-mosse accettate={acceptedMoves}, tentate={attemptedMoves}, tempo={refineWatch.Elapsed.TotalSeconds:0.000}s, {timing}.");
            } else if (isExperimental) {
                string timing = string.IsNullOrEmpty(stopReason) ? "completato" : $"stop={stopReason}";
                LogNestingDiagnostic($"Nesting zero-buffer refine: nessuna micro-mossa applicata, tentate={attemptedMoves}, tempo={refineWatch.Elapsed.TotalSeconds:0.000}s, {timing}.");
            } else {
                LogNestingDiagnostic("Nesting zero-buffer refine: non necessario, layout già a contatto valido.");
            }
        }
        catch (Exception ex)
        {
            // A failing restore is ignored so the original warning is still logged.
            try { RestoreNestDocumentSnapshot(snapshot); } catch { }
            LogNestingDiagnostic("Nesting zero-buffer refine warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when the smallest pairwise profile distance is ≤ 0.02, the smallest border
    /// gap is ≤ 0.02 or unmeasured, and there are no invalid pairs and no pieces outside the strict
    /// area. With fewer than two pieces minDist stays at MaxValue, so the result is false and the
    /// refine proceeds.
    /// </summary>
    private bool IsZeroBufferNestingRefineAlreadyPerfect(out string reason)
    {
        reason = "n/d";
        if (_doc == null) return false;
        try
        {
            var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new System.Collections.Generic.List<IsoPiece>());
            var pieces = _doc.Pieces.Where(p => p != null && !shelfSet.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
            if (pieces.Count == 0) return false;
            double minDist = double.MaxValue;
            int invalidPairs = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    IsoPiece pa = pieces[i], pb = pieces[j];
                    if (pa == null || pb == null || AreSameButterflyPair(pa, pb)) continue;
                    var info = GetMinimumNestingProfileDistanceInfo(pa, pb);
                    if (info.Distance < minDist) minDist = info.Distance;
                    // PATCH 910: il pre-check di perfezione deve usare la stessa validita` vettoriale del
                    // refine finale (bounds + bordi + edge cone).
                    if (IsInvalidNestingPlacement(pa, pb, 0.0, false)) invalidPairs++;
                }
            }
            Rect area = GetPlacementAreaRect();
            double minBorder = double.MaxValue;
            int outside = 0;
            if (!area.IsEmpty)
            {
                foreach (var p in pieces)
                {
                    Rect b = ComputePieceBoundsWorld(p);
                    if (b.IsEmpty) continue;
                    // minBorder is the smallest of four gaps over all pieces. One piece within
                    // 0.02 of any edge satisfies the border condition even if every other piece is
                    // far from its edges.
                    minBorder = Math.Min(minBorder, b.Left - area.Left);
                    minBorder = Math.Min(minBorder, area.Right - b.Right);
                    minBorder = Math.Min(minBorder, b.Top - area.Top);
                    minBorder = Math.Min(minBorder, area.Bottom - b.Bottom);
                    if (PieceOutsidePlacementAreaManualStrict(p)) outside++;
                }
            }
            // PATCH 910: saltiamo SOLO se il gap minimo e` gia` <= 0.02 mm, il bordo e` a contatto
            // e non ci sono coppie invalide ne` pezzi fuori area.
            bool maxGapOk = minDist != double.MaxValue && minDist <= 0.02;
            // An empty area leaves minBorder at MaxValue, which counts as acceptable.
            bool borderOk = minBorder == double.MaxValue || minBorder <= 0.02;
            bool allClear = invalidPairs == 0 && outside == 0;
            reason = $"min-gap={(minDist == double.MaxValue ? "n/d" : minDist.ToString("0.###"))} mm, " +
                   $"border-gap={(minBorder == double.MaxValue ? "n/d" : minBorder.ToString("0.###"))} mm, " +
                   $"invalid-pairs={invalidPairs}, outside={outside}";
            return maxGapOk && borderOk && allClear;
        }
        catch (Exception ex)
        {
            // Any exception returns false, so the refine runs rather than being skipped.
            reason = "warning " + ex.Message;
            return false;
        }
    }

	/// <summary>
	/// Logs one summary line of nearest gaps, contact quality, border distances and validity for
	/// placed, non-shelf pieces. Exact invalidity tests run only on pairs whose bounds lower bound
	/// lies within the buffer-based cluster distance. Profile distances are computed in ascending
	/// bounds-distance order. The isFinalAutoRun flag is passed to the invalidity test only when
	/// the buffer is zero and the label contains "experimental".
	/// </summary>
	private void LogFinalNestingGapDiagnostics(string sourceLabel) {
        if (_doc == null) return;
        try
        {
            double buffer = Math.Max(0, _settings?.NestingBufferMm ?? 0);
            bool isFinalAutoRun = buffer <= 0.0001 && !string.IsNullOrWhiteSpace(sourceLabel) &&
                sourceLabel.IndexOf("experimental", StringComparison.OrdinalIgnoreCase) >= 0;
            var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new System.Collections.Generic.List<IsoPiece>());
            var pieces = _doc.Pieces.Where(p => p != null && !shelfSet.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
            if (pieces.Count == 0)
            {
                LogNestingDiagnostic($"NEST-DIAG {sourceLabel}: placed=0 | min-gap=n/d | border-gap=n/d | buffer={buffer:0.###} mm | invalid-pairs=0");
                return;
            }
            var pairs = new List<(IsoPiece A, IsoPiece B, double Distance)>();
            int invalidPairs = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                for (int j = i + 1; j < pieces.Count; j++)
                {
                    IsoPiece pa = pieces[i], pb = pieces[j];
                    if (AreSameButterflyPair(pa, pb)) continue;
                    // PATCH 939: validazione esatta solo sulle coppie con bounds-distanza entro il buffer corrente.
                    double boundsLower = RectDistanceLowerBound(pa.Bounds, pb.Bounds);
                    pairs.Add((pa, pb, boundsLower));
                    // Buffer 0 gives a cluster bound of 0.01, and buffer 2 gives 2.01.
                    double clusterBound = Math.Max(0.01, buffer + 0.01);
                    if (boundsLower <= clusterBound && IsInvalidNestingPlacement(pa, pb, buffer, isFinalAutoRun))
                        invalidPairs++;
                }
            }
            // Profilo rigido completo solo sulle coppie realmente in cluster/vicine.
            pairs.Sort((x, y) => x.Distance.CompareTo(y.Distance));
            // With 50 or more pieces, detailed profiling stops only after 160 pairs, beyond bounds
            // distance 2.0, and once no pair can beat the best. Smaller layouts profile every
            // pair.
            int detailedPairLimit = pieces.Count >= 50 ? 160 : int.MaxValue;
            double detailedBoundsLimit = pieces.Count >= 50 ? 2.0 : double.MaxValue;
            double bestMin = double.MaxValue; string bestPair = "none"; bool bestMinClean = false;
            double bestUncleanMin = double.MaxValue; string bestUncleanPair = "none";
            double bestVertexMin = double.MaxValue; string bestVertexPair = "none";
            int detailed = 0;
            foreach (var entry in pairs)
            {
                bool outsideDetailedLimit = detailed >= detailedPairLimit;
                bool boundsTooFar = entry.Distance > detailedBoundsLimit;
                // The bounds distance is a lower bound on the profile distance. Because pairs are
                // sorted ascending, once it exceeds bestMin by more than 0.0001 no later pair can
                // improve bestMin.
                bool couldBeatBest = bestMin == double.MaxValue || entry.Distance <= bestMin + 0.0001;
                if (outsideDetailedLimit && boundsTooFar && !couldBeatBest) break;
                var info = GetMinimumNestingProfileDistanceInfo(entry.A, entry.B);
                detailed++;
                if (info.Distance < bestMin)
                {
                    bestMin = info.Distance; bestPair = entry.A.Name + "<->" + entry.B.Name;
                    bestMinClean = info.IsCleanOrthogonalOrCollinearContact;
                }
                if (info.HasUncleanNearContact && info.UncleanDistance < bestUncleanMin)
                {
                    bestUncleanMin = info.UncleanDistance;
                    bestUncleanPair = entry.A.Name + "<->" + entry.B.Name;
                }
                if (info.HasVertexConeRisk && info.VertexConeDistance < bestVertexMin)
                {
                    bestVertexMin = info.VertexConeDistance;
                    bestVertexPair = entry.A.Name + "<->" + entry.B.Name;
                }
            }
            Rect area = GetPlacementAreaRect();
            double bestBorder = double.MaxValue;
            string bestBorderLabel = "none";
            int outside = 0;
            if (!area.IsEmpty)
            {
                foreach (var p in pieces)
                {
                    Rect b = ComputePieceBoundsWorld(p);
                    if (b.IsEmpty) continue;
                    // A negative gap means the piece protrudes past that edge, and it wins as the
                    // smallest gap.
                    foreach (var border in new[]
                    {
                        (Gap: b.Left - area.Left, Label: p.Name + "<->bordo-sinistro"),
                        (Gap: area.Right - b.Right, Label: p.Name + "<->bordo-destro"),
                        (Gap: b.Top - area.Top, Label: p.Name + "<->bordo-alto"),
                        (Gap: area.Bottom - b.Bottom, Label: p.Name + "<->bordo-basso")
                    })
                    {
                        if (border.Gap < bestBorder) { bestBorder = border.Gap; bestBorderLabel = border.Label; }
                    }
                    if (PieceOutsidePlacementAreaManualStrict(p)) outside++;
                }
            }
            string minText = bestMin == double.MaxValue ? "n/d" : $"{bestMin:0.###} mm";
            string cleanText = bestMin == double.MaxValue ? "n/d" : (bestMinClean ? "clean" : "edge/vertex");
            string uncleanText = bestUncleanMin == double.MaxValue ? "n/d" : $"{bestUncleanMin:0.###} mm @ {bestUncleanPair}";
            string vertexText = bestVertexMin == double.MaxValue ? "n/d" : $"{bestVertexMin:0.###} mm @ {bestVertexPair}";
            string borderText = bestBorder == double.MaxValue ? "n/d" : $"{bestBorder:0.###} mm @ {bestBorderLabel}";
            // Status is PROBLEM as soon as any pair is invalid or any piece is outside the strict
            // area.
            string statusText = invalidPairs > 0 || outside > 0 ? "PROBLEM" : "OK";
            string detailText = pieces.Count >= 50 ? $" | detailed-pairs={detailed}/{pairs.Count}" : string.Empty;
            LogNestingDiagnostic($"NEST-DIAG {sourceLabel}: placed={pieces.Count} | min-gap={minText} @ {bestPair} ({cleanText}) | unclean={uncleanText} | vertex-risk={vertexText} | border-gap={borderText} | buffer={buffer:0.###} mm | invalid-pairs={invalidPairs} | outside={outside} | status={statusText}{detailText}");
        }
        catch (Exception ex)
        {
            LogNestingDiagnostic("NEST-DIAG " + sourceLabel + ": warning " + ex.Message);
        }

        // Euclidean distance between two axis-aligned rectangles, 0 when they overlap or touch.
        // Example: a.Right 10 and b.Left 13 with overlapping vertical ranges give 3. Separations
        // of 3 horizontally and 4 vertically give 5.
        static double RectDistanceLowerBound(Rect a, Rect b)
        {
            double dx = 0.0;
            if (a.Right < b.Left) dx = b.Left - a.Right;
            else if (b.Right < a.Left) dx = a.Left - b.Right;
            double dy = 0.0;
            if (a.Bottom < b.Top) dy = b.Top - a.Bottom;
            else if (b.Bottom < a.Top) dy = a.Top - b.Bottom;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

	// PATCH 508: wrapper sperimentale separato dall'AutoNest classico.
	private async void ExperimentalNest_Click(object sender, RoutedEventArgs e) {
		// The async void handler simply awaits the experimental routine, so exceptions it raises
		// surface on the UI dispatcher.
		await RunExperimentalNestPatch508AsyncExperimental(sender, e);
	}

	/// <summary>
	/// Case-insensitive prefix test. A null or blank name returns false.
	/// </summary>
	private static bool IsDeepNestExternalUnsafeVisualImportStrategy744(string strategyName) {
		return !string.IsNullOrWhiteSpace(strategyName) && strategyName.StartsWith("PolygonDeepNestExternalUnsafeVisualImport", StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsDeepNestExternalPostDocumentGateStrategy778(string strategyName) {
		return !string.IsNullOrWhiteSpace(strategyName) && strategyName.StartsWith("PolygonDeepNestExternalPostDocumentGate", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Any non-blank name starting with "PolygonDeepNestExternal" that contains "OnlyPending"
	/// nowhere counts. This includes every name accepted by the two prefix tests above.
	/// </summary>
	private static bool IsDeepNestExternalPostDocumentImportStrategy679(string strategyName) {
		if (string.IsNullOrWhiteSpace(strategyName)) {
			return false;
		}
		if (!strategyName.StartsWith("PolygonDeepNestExternal", StringComparison.OrdinalIgnoreCase)) {
			return false;
		}
		// OnlyPending NON e' un import post-documento: lascia intatto il doc ufficiale (PATCH 680, confermato 681).
		if (strategyName.IndexOf("OnlyPending", StringComparison.OrdinalIgnoreCase) >= 0) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Internal counterpart of the post-document test: the internal prefix without "OnlyPending"
	/// anywhere in the name.
	/// </summary>
	private static bool IsDeepNestInternalPostDocumentPreviewStrategy691(string strategyName) {
		return !string.IsNullOrWhiteSpace(strategyName) && strategyName.StartsWith("PolygonDeepNestInternal", StringComparison.OrdinalIgnoreCase) && strategyName.IndexOf("OnlyPending", StringComparison.OrdinalIgnoreCase) < 0;
	}

	/// <summary>
	/// Complements the external post-document test, so every non-blank name with the external
	/// prefix satisfies exactly one of the two.
	/// </summary>
	private static bool IsDeepNestExternalOnlyPendingStrategy681(string strategyName) {
		return !string.IsNullOrWhiteSpace(strategyName) && strategyName.StartsWith("PolygonDeepNestExternal", StringComparison.OrdinalIgnoreCase) && strategyName.IndexOf("OnlyPending", StringComparison.OrdinalIgnoreCase) >= 0;
	}
}
