/*
 * Handles right-button throw and pan and left-button drag on the cut canvas, and draws the
 * hole-base and measure overlays. It also keeps the collision state that decides which pieces are
 * drawn red. That state is three shared collections: pieces, reference pairs and per-pair reasons.
 * The pairs are the source: the piece set is rebuilt from them plus the pieces outside the
 * placement area, and reasons are keyed by name and pruned when their pair is removed. Depth
 * counters let diagnostic timing, probe suppression and the per-operation bounds cache nest, and
 * tolerance helpers derive every collision threshold from the configured tolerance with fixed
 * floors and caps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each move serves one mode, checked in priority order: zoom-window rubber band,
        /// right-button throw preview, left-button piece drag, then right-button pan. Each branch
        /// returns after requesting its redraw, so later modes never run in the same event.
        /// </summary>
        private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var currentScreen = e.GetPosition(CutCanvas);

            if (_zoomWindowMode && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                _zoomWindowEnd = currentScreen;
                RequestInteractiveRedraw();
                return;
            }

            if (_isRightMouseThrowing && e.RightButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                _throwCurrentScreen = currentScreen;
                // While throwing, the collision prediction is recomputed on every move, not only
                // on release.
                _throwWillCollideSoon = PredictThrowCollision();
                RequestInteractiveRedraw();
                return;
            }

            if (_dragPiece && _selectedPiece != null && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // The drag delta is taken in world coordinates from the previous and current
                // screen points, so zoom and pan are accounted for. _lastMouse is then advanced so
                // the same movement is never applied twice.
                var oldWorld = ScreenToWorld(_lastMouse);
                var newWorld = ScreenToWorld(currentScreen);
                MovePieceWithButterflyPair(_selectedPiece, newWorld.X - oldWorld.X, newWorld.Y - oldWorld.Y);
                _pieceWasDragged = true;
                _lastMouse = currentScreen;
                RequestInteractiveRedraw();
                return;
            }

            if (_pan && e.RightButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                // Panning works in screen pixels, unlike dragging, and the rulers are redrawn
                // because the visible origin has changed.
                _panX += currentScreen.X - _lastMouse.X;
                _panY += currentScreen.Y - _lastMouse.Y;
                _lastMouse = currentScreen;
                RequestInteractiveRedraw(redrawRulers: true);
            }
        }
        /// <summary>
        /// A right press starts a throw when right-mouse throw is enabled and an unlocked piece is
        /// under the cursor; otherwise it starts a pan. Both paths capture the mouse, so move and
        /// up events keep arriving even outside the canvas.
        /// </summary>
        private void Canvas_RightDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var screenPos = e.GetPosition(CutCanvas);
            var worldPt = ScreenToWorld(screenPos);
            if (_settings.EnableRightMouseThrow)
            {
                // Scegliamo il pezzo prima del drag.
                var hitPiece = HitTest(worldPt).Item1;
                if (hitPiece != null && !hitPiece.Locked)
                {
                    // Undo state is saved before the piece is selected and moved, so the whole
                    // throw is one undo step.
                    SaveUndoState(keepAutoNestBase: true);
                    _pan = false;
                    _throwPiece = hitPiece;
                    // Selection is forced to the hit piece in both the list and the canvas state,
                    // and any selected notch is cleared.
                    PiecesList.UnselectAll();
                    _selectedPiece = hitPiece;
                    PiecesList.SelectedItem = hitPiece;
                    _selectedEntity = hitPiece;
                    _selectedNotch = null;
                    _isRightMouseThrowing = true;
                    _throwStartScreen = screenPos;
                    _throwCurrentScreen = screenPos;
                    CutCanvas.CaptureMouse();
                    e.Handled = true;
                    Redraw();
                    return;
                }
            }

            _pan = true;
            _lastMouse = screenPos;
            CutCanvas.CaptureMouse();
            e.Handled = true;
        }
        /// <summary>
        /// Ends either a throw or a pan. For a throw, the press-to-release vector in world units is
        /// normalized to a unit direction, and gestures shorter than 5 world units are ignored.
        /// Example: a 30 by 40 drag has length 50 and gives direction (0.6, 0.8).
        /// </summary>
        private void Canvas_RightUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isRightMouseThrowing)
            {
                _isRightMouseThrowing = false;
                CutCanvas.ReleaseMouseCapture();
                var endScreen = e.GetPosition(CutCanvas);
                var startWorld = ScreenToWorld(_throwStartScreen);
                var endWorld = ScreenToWorld(endScreen);
                var dx = endWorld.X - startWorld.X;
                var dy = endWorld.Y - startWorld.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);

                if (len >= 5 && _throwPiece != null)
                {
                    dx /= len;
                    dy /= len;
                    ThrowPieceUntilCollision(_throwPiece, dx, dy);
                }

                // The throw piece is cleared whether or not a throw was performed.
                _throwPiece = null;
                Redraw();
                e.Handled = true;
                return;
            }

            _pan = false;
            CutCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }
        /// <summary>
        /// Draws a marker at the hole base point in screen pixels, so its size does not change with
        /// zoom. The marker is an 18-pixel ring, horizontal and vertical lines reaching 5 pixels
        /// past the ring, and a localized label to the right. All elements are new on each call and
        /// are not hit-testable, so they never intercept clicks.
        /// </summary>
        private void DrawHoleBaseOverlay1073()
        {
            if (!_holeBasePoint.HasValue)
                return;

            var p = WorldToScreen(_holeBasePoint.Value);
            var magenta = Brushes.DeepSkyBlue;

            var ring = new Ellipse
            {
                Width = 18,
                Height = 18,
                Stroke = magenta,
                StrokeThickness = 2.5,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ring, p.X - 9);
            Canvas.SetTop(ring, p.Y - 9);
            CutCanvas.Children.Add(ring);

            var h = new Line
            {
                X1 = p.X - 9 - 5,
                Y1 = p.Y,
                X2 = p.X + 9 + 5,
                Y2 = p.Y,
                Stroke = magenta,
                StrokeThickness = 2.0,
                IsHitTestVisible = false
            };
            CutCanvas.Children.Add(h);

            var v = new Line
            {
                X1 = p.X,
                Y1 = p.Y - 9 - 5,
                X2 = p.X,
                Y2 = p.Y + 9 + 5,
                Stroke = magenta,
                StrokeThickness = 2.0,
                IsHitTestVisible = false
            };
            CutCanvas.Children.Add(v);

            var label = new System.Windows.Controls.TextBlock
            {
                Text = LocalizationService.T("Punto base foro"),
                Foreground = Brushes.Black,
                Background = magenta,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, p.X + 9 + 7);
            Canvas.SetTop(label, p.Y - 12);
            CutCanvas.Children.Add(label);
        }
        /// <summary>
        /// Draws the measure start dot and, once an end point exists, a dashed line, an end dot and
        /// a distance label near the midpoint. The visuals are created once and then reused, and
        /// each call adds them to CutCanvas again. WPF throws if an element already has a parent,
        /// so the canvas children must have been cleared before this call.
        /// </summary>
        private void DrawMeasureOverlay()
        {
            if (!_measureMode || _measureStart == null)
                return;

            var sp = WorldToScreen(_measureStart.Value);

            _measureStartDotVisual ??= new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = Brushes.Yellow,
                Stroke = Brushes.Black,
                StrokeThickness = 1.5
            };
            Canvas.SetLeft(_measureStartDotVisual, sp.X - 6);
            Canvas.SetTop(_measureStartDotVisual, sp.Y - 6);
            CutCanvas.Children.Add(_measureStartDotVisual);

            if (_measureEnd == null)
            {
                return;
            }

            var ep = WorldToScreen(_measureEnd.Value);
            _measureLineVisual ??= new Line
            {
                Stroke = Brushes.Yellow,
                StrokeThickness = 2.5,
                StrokeDashArray = Dash6By4
            };
            _measureLineVisual.X1 = sp.X;
            _measureLineVisual.Y1 = sp.Y;
            _measureLineVisual.X2 = ep.X;
            _measureLineVisual.Y2 = ep.Y;
            CutCanvas.Children.Add(_measureLineVisual);

            _measureEndDotVisual ??= new Ellipse
            {
                Width = 12,
                Height = 12,
                Fill = Brushes.Orange,
                Stroke = Brushes.Black,
                StrokeThickness = 1.5
            };
            Canvas.SetLeft(_measureEndDotVisual, ep.X - 6);
            Canvas.SetTop(_measureEndDotVisual, ep.Y - 6);
            CutCanvas.Children.Add(_measureEndDotVisual);

            var dx = _measureEnd.Value.X - _measureStart.Value.X;
            var dy = _measureEnd.Value.Y - _measureStart.Value.Y;
            // The distance is computed from the stored world points, not from screen positions, so
            // it does not depend on zoom. Example: start (0,0) and end (30,40) show 50 mm.
            var dist = System.Math.Sqrt(dx * dx + dy * dy);
            var labelPos = new Point((sp.X + ep.X) / 2, (sp.Y + ep.Y) / 2);

            _measureLabelVisual ??= new System.Windows.Controls.TextBlock
            {
                Foreground = Brushes.Black,
                Background = Brushes.Yellow,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(4)
            };
            _measureLabelVisual.Text = $"{dist:0.###} mm";
            Canvas.SetLeft(_measureLabelVisual, labelPos.X + 8);
            Canvas.SetTop(_measureLabelVisual, labelPos.Y - DuplicatePieceOffsetMm);
            CutCanvas.Children.Add(_measureLabelVisual);
        }
        /// <summary>
        /// Snapshots the bounds-cache hit and miss counters so that LogCollisionPerformance897
        /// reports only this operation's share. When collision text diagnostics are off it returns
        /// null and leaves the depth unchanged; otherwise it increments the depth and starts
        /// timing.
        /// </summary>
        private Stopwatch StartCollisionPerformanceDiagnostic897(out long boundsHitsBefore, out long boundsMissesBefore)
        {
            boundsHitsBefore = _collisionBoundsCacheHits897;
            boundsMissesBefore = _collisionBoundsCacheMisses897;
            if (!IsCollisionTextDiagnosticsEnabled())
                return null;

            _collisionPerformanceDiagnosticDepth897++;
            return Stopwatch.StartNew();
        }
        /// <summary>
        /// Pairs with StartCollisionPerformanceDiagnostic897: a null stopwatch means diagnostics
        /// were off, and nothing is logged. Counter deltas are clamped at zero, and the depth is
        /// decremented but never goes below zero.
        /// </summary>
        private void LogCollisionPerformance897(
            string operation,
            Stopwatch stopwatch,
            long boundsHitsBefore,
            long boundsMissesBefore,
            int broadCandidates,
            int exactChecks)
        {
            if (stopwatch == null)
                return;

            stopwatch.Stop();
            var boundsHits = Math.Max(0, _collisionBoundsCacheHits897 - boundsHitsBefore);
            var boundsMisses = Math.Max(0, _collisionBoundsCacheMisses897 - boundsMissesBefore);
            var pieceCount = _doc?.Pieces?.Count ?? 0;

            _collisionPerformanceDiagnosticDepth897 = Math.Max(0, _collisionPerformanceDiagnosticDepth897 - 1);
            Log($"COLL-PERF 897: op={operation}; ms={stopwatch.Elapsed.TotalMilliseconds:0.###}; pezzi={pieceCount}; broad-coppie={broadCandidates}; exact-check={exactChecks}; bounds-hit={boundsHits}; bounds-miss={boundsMisses}.");
        }
        /// <summary>
        /// Only the outermost call, at depth 0, creates a new dictionary of per-piece bounds tagged
        /// with a version. Nested calls just increase the depth and share that dictionary, so
        /// bounds computed inside stay cached for the whole outer operation.
        /// </summary>
        private IDisposable UseCollisionBoundsOperationCache893()
        {
            if (_collisionBoundsOperationCacheDepth893 == 0)
            {
                _collisionBoundsOperationCache893 =
                    new Dictionary<IsoPiece, (int Version, Rect Bounds)>();
            }

            _collisionBoundsOperationCacheDepth893++;
            return new CollisionBoundsOperationCacheScope893(this);
        }
        /// <summary>
        /// All three authority collections are emptied together, so pieces, pairs and reasons never
        /// disagree.
        /// </summary>
        private void ClearCollisionVisualAuthority855()
        {
            _collisionVisualAuthorityPieces855.Clear();
            _collisionVisualAuthorityPairs859.Clear();
            _collisionVisualAuthorityPairReasons873.Clear();
        }
        /// <summary>
        /// Adds one or both pieces to the authority set. When both are present and distinct, it
        /// also stores the pair once in either order, comparing by reference. Example: marking (B,
        /// A) after (A, B) adds no new pair, and a piece paired with itself only enters the piece
        /// set. The duplicate check scans the whole pair list.
        /// </summary>
        private void MarkCollisionVisualAuthorityPair855(IsoPiece a, IsoPiece b)
        {
            if (a == null && b == null)
                return;

            if (a != null)
                _collisionVisualAuthorityPieces855.Add(a);
            if (b != null)
                _collisionVisualAuthorityPieces855.Add(b);

            // Fase 859:
            // salviamo anche la coppia reale.
            if (a != null && b != null && !ReferenceEquals(a, b))
            {
                var exists = _collisionVisualAuthorityPairs859.Any(p =>
                    (ReferenceEquals(p.A, a) && ReferenceEquals(p.B, b)) ||
                    (ReferenceEquals(p.A, b) && ReferenceEquals(p.B, a)));

                if (!exists)
                    _collisionVisualAuthorityPairs859.Add((a, b));
            }
        }

        /// <summary>
        /// Works like the 855 marking and also records a reason under the order-independent name
        /// key. Reasons accumulate joined by '+', a reason already present (ignoring case) is
        /// skipped, and an empty reason becomes "visual". Example: "material-overlap", then
        /// "Material-Overlap", then "thin-overlap" gives "material-overlap+thin-overlap". Two pairs
        /// whose pieces have the same names share one entry.
        /// </summary>
        private void MarkCollisionVisualAuthorityPair873(IsoPiece a, IsoPiece b, string reason)
        {
            MarkCollisionVisualAuthorityPair855(a, b);
            if (a == null || b == null || ReferenceEquals(a, b))
                return;
            var key = GetCollisionPairDiagnosticKey(a, b);
            if (string.IsNullOrWhiteSpace(reason))
                reason = "visual";
            if (_collisionVisualAuthorityPairReasons873.TryGetValue(key, out var existing) && !string.IsNullOrWhiteSpace(existing))
            {
                if (!existing.Split('+').Any(x => string.Equals(x, reason, StringComparison.OrdinalIgnoreCase)))
                    _collisionVisualAuthorityPairReasons873[key] = existing + "+" + reason;
            }
            else
            {
                _collisionVisualAuthorityPairReasons873[key] = reason;
            }
        }

        /// <summary>
        /// Returns an empty string when either piece is null or the pair has no recorded reason.
        /// </summary>
        private string GetCollisionVisualAuthorityPairReason873(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null)
                return string.Empty;
            var key = GetCollisionPairDiagnosticKey(a, b);
            return _collisionVisualAuthorityPairReasons873.TryGetValue(key, out var reason) ? reason ?? string.Empty : string.Empty;
        }
        /// <summary>
        /// Removes reasons whose name key matches no stored pair; the valid keys are rebuilt from
        /// the pair list on each call.
        /// </summary>
        private void PruneCollisionVisualAuthorityPairReasons873()
        {
            if (_collisionVisualAuthorityPairReasons873.Count == 0)
                return;
            var valid = new HashSet<string>(
                _collisionVisualAuthorityPairs859
                    .Where(p => p.A != null && p.B != null)
                    .Select(p => GetCollisionPairDiagnosticKey(p.A, p.B)));
            foreach (var key in _collisionVisualAuthorityPairReasons873.Keys.ToList())
                if (!valid.Contains(key))
                    _collisionVisualAuthorityPairReasons873.Remove(key);
        }
        /// <summary>
        /// Formats at most maxPairs pairs as "key" or "key:reason", separated by commas, then adds
        /// "+N" for the rest. Example: 20 pairs with the default 14 give 14 entries and "+6". Pairs
        /// with a null side are skipped but are still counted in N.
        /// </summary>
        private string BuildCollisionVisualAuthorityPairsLog873(int maxPairs = 14)
        {
            if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0)
                return "-";

            var parts = new List<string>();
            foreach (var pair in _collisionVisualAuthorityPairs859)
            {
                if (pair.A == null || pair.B == null)
                    continue;

                var key = GetCollisionPairDiagnosticKey(pair.A, pair.B);
                var reason = GetCollisionVisualAuthorityPairReason873(pair.A, pair.B);
                parts.Add(string.IsNullOrWhiteSpace(reason) ? key : key + ":" + reason);

                if (parts.Count >= maxPairs)
                    break;
            }

            if (_collisionVisualAuthorityPairs859.Count > parts.Count)
                parts.Add($"+{_collisionVisualAuthorityPairs859.Count - parts.Count}");

            return parts.Count == 0
                ? "-"
                : string.Join(",", parts);
        }

        // Fase 880:
        // diagnostica separata dal rendering: aggiunge al log la modalità che sta producendo il rosso.
        private string BuildCollisionVisualAuthorityPairsLog880(int maxPairs = 14)
        {
            if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0)
                return "-";

            var parts = new List<string>();
            foreach (var pair in _collisionVisualAuthorityPairs859)
            {
                if (pair.A == null || pair.B == null)
                    continue;

                var key = GetCollisionPairDiagnosticKey(pair.A, pair.B);
                var reason = GetCollisionVisualAuthorityPairReason873(pair.A, pair.B);
                // Each entry gets the label from GetCollisionRedLogMode880, for example
                // "A-B:thin-overlap[red=thin-band]".
                var redMode = GetCollisionRedLogMode880(reason);
                parts.Add(string.IsNullOrWhiteSpace(reason) ? key + "[red=" + redMode + "]" : $"{key}:{reason}[red={redMode}]");

                if (parts.Count >= maxPairs)
                    break;
            }

            if (_collisionVisualAuthorityPairs859.Count > parts.Count)
                parts.Add($"+{_collisionVisualAuthorityPairs859.Count - parts.Count}");

            return parts.Count == 0
                ? "-"
                : string.Join(",", parts);
        }

        // Etichetta diagnostica solo per log.
        private string GetCollisionRedLogMode880(string reason)
        {
            // Matching is a case-insensitive substring test where the first hit wins, so the order
            // matters. "containment-like" is tested before "containment", which it also contains.
            // A combined reason such as "visual+material-overlap" maps to
            // exact-scanline-intersection because material is tested before visual.
            if (string.IsNullOrWhiteSpace(reason))
                return "badge";

            if (reason.IndexOf("containment-like", StringComparison.OrdinalIgnoreCase) >= 0)
                return "exact-scanline-intersection";

            if (reason.IndexOf("containment", StringComparison.OrdinalIgnoreCase) >= 0)
                return "contained-piece";

            if (reason.IndexOf("thin-overlap", StringComparison.OrdinalIgnoreCase) >= 0)
                return "thin-band";

            if (reason.IndexOf("material-overlap", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reason.IndexOf("material-scanline", StringComparison.OrdinalIgnoreCase) >= 0)
                return "exact-scanline-intersection";

            if (reason.IndexOf("bbox-fallback", StringComparison.OrdinalIgnoreCase) >= 0)
                return "fallback-badge";

            if (reason.IndexOf("visual", StringComparison.OrdinalIgnoreCase) >= 0)
                return "visual-badge";

            return "badge";
        }
        /// <summary>
        /// Drops every pair that touches a given piece or has a null side, prunes the orphaned
        /// reasons, then rebuilds the piece set from the pairs that remain. The returned number
        /// comes from RestoreOutsidePlacementVisualAuthority890: it counts pieces re-added for
        /// lying outside the placement area, not pairs removed.
        /// </summary>
        private int RemoveCollisionVisualAuthorityPairsForPieces859(IEnumerable<IsoPiece> pieces)
        {
            if (pieces == null)
                return 0;

            var set = new HashSet<IsoPiece>(
                pieces.Where(p => p != null));

            if (set.Count == 0)
                return 0;

            _collisionVisualAuthorityPairs859.RemoveAll(pair =>
                pair.A == null ||
                pair.B == null ||
                set.Contains(pair.A) ||
                set.Contains(pair.B));

            PruneCollisionVisualAuthorityPairReasons873();

            return RebuildCollisionVisualAuthorityPiecesFromPairs859();
        }
        /// <summary>
        /// The piece set is rebuilt from the pairs alone, so a piece marked singly through 855,
        /// with no partner, drops out here unless it lies outside the placement area.
        /// </summary>
        private int RebuildCollisionVisualAuthorityPiecesFromPairs859()
        {
            _collisionVisualAuthorityPieces855.Clear();

            foreach (var pair in _collisionVisualAuthorityPairs859)
            {
                if (pair.A != null)
                    _collisionVisualAuthorityPieces855.Add(pair.A);

                if (pair.B != null)
                    _collisionVisualAuthorityPieces855.Add(pair.B);
            }

            return RestoreOutsidePlacementVisualAuthority890();
        }
        /// <summary>
        /// Every piece not on the parking shelf that fails the strict manual placement test is
        /// added to the authority set, so it stays eligible for red even with no colliding pair.
        /// The count includes pieces that were already in the set.
        /// </summary>
        private int RestoreOutsidePlacementVisualAuthority890()
        {
            if (_doc == null)
                return 0;

            var restored = 0;

            foreach (var piece in _doc.Pieces)
            {
                if (piece == null || _parkingShelfPieces.Contains(piece))
                    continue;

                if (!PieceOutsidePlacementAreaManualStrict(piece))
                    continue;

                _collisionVisualAuthorityPieces855.Add(piece);
                restored++;
            }

            return restored;
        }
        /// <summary>
        /// The HasCollision flag alone is enough only while no authority has been recorded at all.
        /// </summary>
        private bool ShouldDrawCollisionOverlayForPiece855(IsoPiece p)
        {
            if (p == null || !p.HasCollision)
                return false;

            // Se per qualche motivo non ci sono ancora authority,
            // non bloccare il disegno troppo presto.
            if (_collisionVisualAuthorityPieces855.Count == 0)
                return true;

            // Se il pezzo esiste ma non è una authority valida,
            // NON lo disegniamo rosso.
            // Questo elimina i falsi positivi dovuti a raw collision residui.
            return _collisionVisualAuthorityPieces855.Contains(p);
        }
        private bool IsCollisionProbeDiagnosticsSuppressed850()
        {
            return _collisionProbeDiagnosticsSuppressDepth850 > 0;
        }
        /// <summary>
        /// Suppression is a counter, not a flag, so scopes can nest: probe diagnostics stay off
        /// while the depth is above zero.
        /// </summary>
        private IDisposable SuppressCollisionProbeDiagnostics850()
        {
            _collisionProbeDiagnosticsSuppressDepth850++;
            return new CollisionProbeDiagnosticsScope850(this);
        }
        /// <summary>
        /// Replaces the manual-move candidate set and keeps the previous set in the returned scope
        /// object. A null argument gives a null set; otherwise nulls and duplicates are dropped.
        /// </summary>
        private IDisposable UseManualMoveCandidateScope852(IEnumerable<IsoPiece> candidates)
        {
            var oldSet = _manualMoveCandidateSet852;
            var newSet = candidates == null
                ? null
                : new HashSet<IsoPiece>(
                    candidates
                        .Where(p => p != null)
                        .Distinct());

            _manualMoveCandidateSet852 = newSet;
            _manualMoveCandidateScopeDepth852++;

            return new ManualMoveCandidateScope852(this, oldSet);
        }
        private bool IsCollisionTextDiagnosticsEnabled()
        {
            return IsCollisionDebugTextEnabled831();
        }
        /// <summary>
        /// Builds an order-independent key. Names are trimmed, a missing name falls back to "A" or
        /// "B", and the ordinally smaller name comes first. Example: "P2" and "P10" give "P10-P2"
        /// in either order, because '1' sorts before '2'.
        /// </summary>
        private static string GetCollisionPairDiagnosticKey(IsoPiece a, IsoPiece b)
        {
            var na = GetCollisionPieceDiagnosticName(a, "A");
            var nb = GetCollisionPieceDiagnosticName(b, "B");
            return string.CompareOrdinal(na, nb) <= 0 ? na + "-" + nb : nb + "-" + na;
        }
        private static string GetCollisionPieceDiagnosticName(IsoPiece piece, string fallback)
        {
            return !string.IsNullOrWhiteSpace(piece?.Name) ? piece.Name.Trim() : fallback;
        }
        private void ResetCollisionDiagnostics(bool clearOverlay = true, bool clearTextCounters = true)
        {
            if (clearOverlay)
                ResetCollisionDebugOverlay();

            if (clearTextCounters)
                ResetCollisionTextCounters();
        }
        private void ResetCollisionDebugOverlay()
        {
            // The overlay list is cleared under _collisionDebugLock, while the text counters below
            // are reset without it.
            lock (_collisionDebugLock)
            {
                _collisionDebugInfos.Clear();
            }
        }
        private void ResetCollisionTextCounters()
        {
            _collisionDiagCounts.Clear();
            _collisionDiagTotal = 0;
        }
        /// <summary>
        /// Authority is cleared first, the debug overlay is always cleared, and the text counters
        /// are cleared only when asked.
        /// </summary>
        private void ResetCollisionStateForRefresh(string reason, bool clearTextCounters = true)
        {
            ClearCollisionVisualAuthority855();
            ResetCollisionDiagnostics(clearOverlay: true, clearTextCounters: clearTextCounters);
        }
        /// <summary>
        /// Uses the configured tolerance, or fallbackMm when there are no settings, and never goes
        /// below minimumMm. Example: a configured 0.02 with the defaults gives 0.05.
        /// </summary>
        private double GetCollisionTolerance(double minimumMm = 0.05, double fallbackMm = 0.50)
        {
            return Math.Max(minimumMm, _settings?.CollisionToleranceMm ?? fallbackMm);
        }
        private double GetCollisionSegmentTolerance(double fallbackMm = 0.28)
        {
            // Same pattern with a fixed floor of 0.01 mm and 0.28 when there are no settings.
            return Math.Max(0.01, _settings?.CollisionSegmentToleranceMm ?? fallbackMm);
        }
        private static double GetStrictInteriorCrossTolerance(double tol)
        {
            // Supporto corto/contiguo: non chiudiamo un pezzo normale dentro un foro
            // che lo avvolge lateralmente, ma se il pezzo attraversa davvero la corda
            // del foro la intersezione restera' ben oltre questa soglia.
            return Math.Max(0.01, tol * 0.35);
        }
        private static double GetManualEndpointContactTolerance(double tol)
        {
            // Fase 295:
            // soglia condivisa per endpoint touch manuale.
            // Se due endpoint sono a meno di questa distanza, per la collisione
            // manuale sono considerati coincidenti.
            return Math.Max(0.05, Math.Min(0.35, tol * 0.45));
        }
        private static double GetTrueEndpointTouchTolerance(double tol)
        {
            // Soglia comune per riconoscere due ELEMENTI che passano davvero
            // dalla stessa linea: es. endpoint di un segmento che incide
            // esattamente un ARC/endpoint.
            return Math.Max(0.08, Math.Min(0.35, tol * 0.45));
        }
        private static double GetEndpointTouchGuard(double tol, double endpointContactMm, double multiplier = 0.55)
        {
            // Never below endpointContactMm. Example: tol 0.5 with contact 0.225 gives max(0.225,
            // 0.275) = 0.275.
            return Math.Max(endpointContactMm, tol * multiplier);
        }
        private static double GetManualEdgeProtectionTolerance(double tol, double segTol)
        {
            // Clamped to 0.22–0.55. Example: segTol 0.28 and tol 0.5 give max(0.462, 0.25) =
            // 0.462.
            return Math.Max(0.22, Math.Min(0.55, Math.Max(segTol * 1.65, tol * 0.50)));
        }
        private static double GetProtectedEndpointDistance(double tol)
        {
            // Three times the tolerance, clamped to 1–6 mm: tol 0.5 gives 1.5.
            return Math.Max(1.0, Math.Min(6.0, tol * 3.0));
        }
        private static double GetEndpointNearTolerance(double tol)
        {
            // Example: tol 0.5 gives 0.175, and tol 1 reaches the 0.2 cap.
            return Math.Max(0.03, Math.Min(0.2, tol * 0.35));
        }
        private static double GetDirectionalContactTolerance(double tol)
        {
            // Has no upper cap, unlike the endpoint helpers: tol 0.5 gives 0.175 and tol 2 gives
            // 0.7.
            return Math.Max(0.15, tol * 0.35);
        }
        /// <summary>
        /// Clears every piece's collision flag and all drag state. It then sets the drag start and
        /// last-good offsets to the selected piece's current position, so they match where nesting
        /// left it.
        /// </summary>
        private void ResetManualCollisionStateAfterAutomaticNesting()
        {
            if (_doc != null)
            {
                foreach (var p in _doc.Pieces)
                {
                    if (p != null)
                        p.HasCollision = false;
                }
            }

            _dragStartedInvalid = false;
            _dragPiece = false;
            _pieceWasDragged = false;

            if (_selectedPiece != null)
            {
                _dragStartOffsetX = _selectedPiece.OffsetX;
                _dragStartOffsetY = _selectedPiece.OffsetY;
                _dragLastGoodOffsetX = _selectedPiece.OffsetX;
                _dragLastGoodOffsetY = _selectedPiece.OffsetY;
            }

            Log("PATCH 431 MANUAL DRAG TRANSIT: stato automatico rimosso; attraversamento libero durante il drag, controllo HARD al rilascio.");

            Redraw();
        }
        /// <summary>
        /// Clears the selected piece's flag and returns true on the first real overlap; the flag is
        /// not set again here. On every call, the other pieces go into a spatial grid built with
        /// the tolerance, which is at least 0.5. The grid is queried with the selected bounds, and
        /// only the pieces it returns are tested with PiecesOverlap, skipping the butterfly
        /// partner.
        /// </summary>
        private bool SelectedPieceHasCollision(IsoPiece selected)
        {
            if (_doc == null || selected == null)
                return false;

            selected.HasCollision = false;
            double tol = GetCollisionTolerance(0.5, 0.5);

            // Fase 839:
            // broad phase su griglia spaziale durante il drag manuale.
            var grid = new CollisionSpatialGrid(tol);

            foreach (var p in _doc.Pieces)
            {
                if (ReferenceEquals(selected, p)) continue;
                grid.Insert(p, ComputePieceBoundsWorld(p));
            }

            var selBounds = ComputePieceBoundsWorld(selected);

            foreach (var p in grid.Query(selBounds, tol))
            {
                if (ReferenceEquals(selected, p)) continue;
                if (AreSameButterflyPair(selected, p)) continue;
                if (PiecesOverlap(selected, p))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Normalizes the area to a rectangle with non-negative size, so a negative width or height
        /// still gives the correct edges. Example: origin (100,0) with width −50 gives Left 50 and
        /// Width 50. With no document or no area the result is Rect.Empty.
        /// </summary>
        private Rect GetPlacementAreaRect()
        {
            var area = _doc?.PlacementArea;
            if (area == null) return Rect.Empty;

            var x1 = area.OriginX;
            var y1 = area.OriginY;
            var x2 = area.OriginX + area.WidthMm;
            var y2 = area.OriginY + area.HeightMm;
            return new Rect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        private Rect GetPieceWorldBounds(IsoPiece piece)
        {
            return ComputePieceBoundsWorld(piece);
        }
    }
}
