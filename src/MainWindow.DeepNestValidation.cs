/*
 * Checks a nested layout after a Deepnest placement has been applied to the document, marks the
 * pieces that need attention, reshapes the placement area and writes a status report to disk. The
 * validator clears every piece's collision flag and flags pieces that leave the placement area by
 * more than a tolerance. It then tests the remaining placed pieces pair by pair through a spatial
 * grid and returns sorted text lists of collision pairs and outside pieces. The overlay restorer
 * later reads those lists back, matches the names to pieces and re-marks only the pieces with hard
 * problems. The two area normalizers rewrite the document's placement origin and size and copy
 * them into the width and height boxes, and the status writer saves the same facts as text and
 * JSON files plus a log line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Shapes = System.Windows.Shapes;

using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfImage = System.Windows.Controls.Image;
using WpfPoint = System.Windows.Point;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the collision overlay from a validation result, so it needs the result of a
        /// validator run on the same document. If the document is missing or the result is OK, all
        /// flags are left as they are. Otherwise every flag is cleared first, and only pieces with
        /// a proven hard pair problem, or listed as outside, are marked again. The counts of marked
        /// pieces, advisory pairs and unresolved entries go to the nesting log, tagged with
        /// sourceLabel.
        /// </summary>
        private void RestoreDeepNestPostDocumentProblemOverlay825(DeepNestPostDocumentValidationResult681 validation, string sourceLabel)
        {
            if (_doc == null || validation == null || validation.IsOk)
            {
                return;
            }

            // Clearing first means that pairs judged advisory end up unmarked instead of keeping
            // the flag the validator set on them.
            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (piece != null)
                    piece.HasCollision = false;
            }

            // Names are trimmed and compared without case, so " p1" and "P1" share one entry. When
            // several pieces have the same name, only the first one in document order is kept, and
            // unnamed pieces are left out of the lookup.
            var piecesByName = _doc.Pieces
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                .GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The shared state carries the name lookup into each TryFindPieceByName call; its
            // markedHard count is what the log reports as marked-hard-pieces.
            var markState826 = new CollisionMarkState { byName = piecesByName };
            int advisoryOverlayPairs825 = 0;
            int unresolved = 0;

            foreach (string rawPair in validation.CollisionPairs)
            {
                // Pairs use the "first <-> second" text that the validator writes; any string that
                // does not parse is counted as unresolved and skipped.
                if (!TryParseDeepNestCollisionPair694(rawPair, out string firstName, out string secondName))
                {
                    unresolved++;
                    continue;
                }

                // Both names must resolve to non-null pieces; otherwise the pair is skipped and
                // counted as unresolved.
                if (!TryFindPieceByName(firstName, out IsoPiece? firstPiece, ref markState826) ||
                    !TryFindPieceByName(secondName, out IsoPiece? secondPiece, ref markState826) ||
                    firstPiece == null || secondPiece == null)
                {
                    unresolved++;
                    continue;
                }

                if (HasManualHardPairProblem825(firstPiece, secondPiece))
                {
                    // PATCH 827/828: Deepnest advisory-safety overlaps must not be promoted to visible hard problems.
                    MarkHardCollision(firstPiece, ref markState826);
                    MarkHardCollision(secondPiece, ref markState826);
                }
                else
                {
                    // The pair is only counted, so both pieces keep the flag that was cleared
                    // above.
                    advisoryOverlayPairs825++;
                }
            }

            // Outside pieces are marked without any further check, unlike collision pairs.
            foreach (string rawOutside in validation.OutsidePieces)
            {
                if (string.IsNullOrWhiteSpace(rawOutside))
                    continue;

                string name = rawOutside.Trim();
                // The validator writes entries as "name bounds=(...)". Cutting at " bounds=" keeps
                // names that contain spaces, so "Side A bounds=(0,0)-(10,10)" gives "Side A".
                // Without that marker the name ends at the first space, so "P7 extra" gives "P7".
                int boundsMarker = name.IndexOf(" bounds=", StringComparison.OrdinalIgnoreCase);
                if (boundsMarker > 0)
                    name = name.Substring(0, boundsMarker).Trim();
                else
                {
                    int firstSpace = name.IndexOf(' ');
                    if (firstSpace > 0)
                        name = name.Substring(0, firstSpace).Trim();
                }

                if (TryFindPieceByName(name, out IsoPiece? pieceOutside, ref markState826) && pieceOutside != null)
                {
                    MarkHardCollision(pieceOutside, ref markState826);
                }
                else
                {
                    unresolved++;
                }
            }

            // The document counts come straight from the validation result, not from what was
            // marked here.
            LogNestingDiagnostic(
                "PATCH 828 DEEPNEST ADVISORY OVERLAY: source=" + sourceLabel +
                ", cleared-stale-safety-overlay=si" +
                ", marked-hard-pieces=" + markState826.markedHard.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", advisory-safety-pairs=" + advisoryOverlayPairs825.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", unresolved=" + unresolved.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", collisioniDocumento=" + validation.CollisionCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", fuoriDocumento=" + validation.OutsideCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", overlay=hard-only.");
        }

        /// <summary>
        /// Ends a manual drag and keeps the collision flags unless clearing is requested. The drag
        /// flags are reset, and the selected piece's current offset is stored as both the drag
        /// start and the last good offset. When clearAdvisoryOverlay829 is set, every piece's flag
        /// and the stored collision debug entries are wiped. In both cases the canvas is redrawn.
        /// </summary>
        private void ResetManualDragStateKeepingCollisionOverlay825(bool clearAdvisoryOverlay829 = false)
        {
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

            if (clearAdvisoryOverlay829 && _doc?.Pieces != null)
            {
                foreach (IsoPiece piece in _doc.Pieces)
                {
                    if (piece != null)
                        piece.HasCollision = false;
                }

                lock (_collisionDebugLock)
                {
                    _collisionDebugInfos.Clear();
                }

                LogNestingDiagnostic("PATCH 829 ADVISORY OVERLAY RESET: cleared=si, reason=post-import-visual-clean; usare Controlla sovrapposizioni per rimarcare collisioni reali.");
            }
            else
            {
                LogNestingDiagnostic("PATCH 828 MANUAL DRAG RESET: collision-overlay=kept-for-hard-problems-only.");
            }

            Redraw();
        }


        /// <summary>
        /// Overload that validates against the normal placement area and discards the area policy
        /// text.
        /// </summary>
        private DeepNestPostDocumentValidationResult681 ValidateDeepNestExternalPostDocument681(double borderToleranceMm)
        {
            string ignoredAreaPolicy;
            return ValidateDeepNestExternalPostDocument681(borderToleranceMm, false, out ignoredAreaPolicy);
        }

        /// <summary>
        /// Validates the current layout and returns the outside pieces and the colliding pairs as
        /// sorted text lists, setting HasCollision on every piece involved. Parking-shelf pieces
        /// are left out of both checks. When useZeroOriginAreaWhenStrictBypassed772 is set, the
        /// area from GetPlacementAreaRect may be shifted to start at 0,0, and areaPolicy772 then
        /// describes the change; otherwise it stays "-". Without a document the result is empty.
        /// </summary>
        private DeepNestPostDocumentValidationResult681 ValidateDeepNestExternalPostDocument681(double borderToleranceMm, bool useZeroOriginAreaWhenStrictBypassed772, out string areaPolicy772)
        {
            areaPolicy772 = "-";
            var result = new DeepNestPostDocumentValidationResult681();
            if (_doc == null)
                return result;

            // Every flag is cleared first, so after this call the flags reflect only this
            // validation.
            foreach (var piece in _doc.Pieces)
                piece.HasCollision = false;

            var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new List<IsoPiece>());
            var placed = _doc.Pieces.Where(p => p != null && !shelfSet.Contains(p)).ToList();
            var area = GetPlacementAreaRect();
            // PATCH 773/774/775: in Deepnest strict diagnostics, originX can create LEFT=-... while the physical optimized sheet starts from 0.
            area = GetDeepNestPostDocumentArea772(area, placed, useZeroOriginAreaWhenStrictBypassed772, out areaPolicy772);
            double tol = Math.Max(0, borderToleranceMm);
            double bufferForValidation = Math.Max(0, _settings?.NestingBufferMm ?? 0);
            // A buffer above 0.0001 mm makes the pair check use IsInvalidNestingPlacement with
            // that buffer and widens the grid search by the same amount. At or below that value
            // only a real overlap counts. With a 2 mm buffer, pieces 1.5 mm apart are still
            // candidates and are judged against the 2 mm buffer.
            bool externalZeroBufferEdgeMode = bufferForValidation > 0.0001;
            bool zeroBufferMode = bufferForValidation <= 0.0001;

            foreach (var piece in placed)
            {
                if (PieceOutsideDeepNestBorderTolerance681(piece, area, tol))
                {
                    piece.HasCollision = true;
                    var r = ComputePieceBoundsWorld(piece);
                    result.OutsidePieces.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0} bounds=({1:0.###},{2:0.###})-({3:0.###},{4:0.###}) area=({5:0.###},{6:0.###})-({7:0.###},{8:0.###}) tol={9:0.###}mm",
                        piece.Name ?? "-", r.Left, r.Top, r.Right, r.Bottom, area.Left, area.Top, area.Right, area.Bottom, tol));
                }
            }

            // Outside pieces take no part in the pair check, so their overlaps with other pieces
            // are never listed.
            var placedInsideTolerance = placed
                .Where(p => !PieceOutsideDeepNestBorderTolerance681(p, area, tol))
                .ToList();

            // Each piece's position in this list gives it a fixed order, which is used below to
            // test each unordered pair only once.
            var indexByPiece = placedInsideTolerance
                .Select((piece, i) => new { piece, i })
                .ToDictionary(x => x.piece, x => x.i);

            double candidateScanClearance = externalZeroBufferEdgeMode ? bufferForValidation : 0.0;
            var grid = new NestingSpatialGrid(placedInsideTolerance, candidateScanClearance);
            foreach (var a in placedInsideTolerance)
            {
                if (!indexByPiece.TryGetValue(a, out int ia))
                    continue;

                foreach (var b in grid.Query(ComputePieceBoundsWorld(a), candidateScanClearance))
                {
                    if (b == null || object.ReferenceEquals(a, b))
                        continue;

                    // Skipping ib <= ia drops a grid hit on (B, A) after (A, B) has been tested,
                    // so no pair is listed twice.
                    if (!indexByPiece.TryGetValue(b, out int ib) || ib <= ia)
                        continue;

                    // Pieces that form the same butterfly pair are never reported as colliding
                    // with each other.
                    if (AreSameButterflyPair(a, b))
                        continue;

                    // PATCH 709/823: Diagnostica finale uniforme.
                    bool problem = externalZeroBufferEdgeMode
                        ? IsInvalidNestingPlacement(a, b, bufferForValidation, zeroBufferMode)
                        : PiecesOverlap(a, b);

                    if (problem)
                    {
                        a.HasCollision = true;
                        b.HasCollision = true;
                        result.CollisionPairs.Add((a.Name ?? "-") + " <-> " + (b.Name ?? "-"));
                    }
                }
            }

            // Sorting without case makes the lists, and the files and logs built from them, come
            // out in the same order regardless of the grid's query order.
            result.CollisionPairs.Sort(StringComparer.OrdinalIgnoreCase);
            result.OutsidePieces.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }



        /// <summary>
        /// Returns the area to validate against. The original area is returned unchanged unless the
        /// zero-origin flag is set and the area has positive width and height. Otherwise the same
        /// size is placed at 0,0, so an area from (-30,0) to (1970,1000) becomes (0,0)-(2000,1000).
        /// The envelope of the placed pieces does not change the result; it only appears in the
        /// summary.
        /// </summary>
        private Rect GetDeepNestPostDocumentArea772(Rect originalArea, IReadOnlyList<IsoPiece> placed, bool useZeroOriginAreaWhenStrictBypassed772, out string summary)
        {
            summary = "-";

            if (!useZeroOriginAreaWhenStrictBypassed772 || originalArea.IsEmpty)
                return originalArea;

            double w = Math.Max(0, originalArea.Width);
            double h = Math.Max(0, originalArea.Height);
            if (w <= 0 || h <= 0)
            {
                summary = "policy=zero-origin-requested-but-original-area-empty";
                return originalArea;
            }

            Rect placedUnion = Rect.Empty;
            if (placed != null)
            {
                foreach (var p in placed)
                {
                    if (p == null) continue;
                    Rect b = ComputePieceBoundsWorld(p);
                    if (b.IsEmpty) continue;
                    placedUnion = placedUnion.IsEmpty ? b : Rect.Union(placedUnion, b);
                }
            }

            Rect zeroArea = new Rect(0, 0, w, h);
            summary = string.Format(
                CultureInfo.InvariantCulture,
                "policy=zero-origin-after-strict-bypass, original-area=({0:0.###},{1:0.###})-({2:0.###},{3:0.###}), zero-area=({4:0.###},{5:0.###})-({6:0.###},{7:0.###}), placed-envelope={8}",
                originalArea.Left, originalArea.Top, originalArea.Right, originalArea.Bottom,
                zeroArea.Left, zeroArea.Top, zeroArea.Right, zeroArea.Bottom,
                placedUnion.IsEmpty
                    ? "-"
                    : string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###})-({2:0.###},{3:0.###})", placedUnion.Left, placedUnion.Top, placedUnion.Right, placedUnion.Bottom));
            return zeroArea;
        }

        /// <summary>
        /// Fits the placement area to the placed pieces after an advisory Deepnest result and
        /// reports what changed. The envelope of all non-shelf pieces is computed. The origin moves
        /// to the envelope's left edge only when the gap is more than 50 mm, and the width
        /// stretches to the envelope's right edge. The new width also becomes the result's used
        /// length. Returns "-" without a placement area and changes nothing when no piece has
        /// bounds.
        /// </summary>
        private string NormalizeDeepNestAdvisoryPlacementArea803(ExperimentalNestingResult result)
        {
            if (_doc?.PlacementArea == null)
                return "-";

            Rect placedUnion = Rect.Empty;
            var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new List<IsoPiece>());
            foreach (var piece in _doc.Pieces.Where(p => p != null && !shelfSet.Contains(p)))
            {
                Rect b = ComputePieceBoundsWorld(piece);
                if (!b.IsEmpty)
                    placedUnion = placedUnion.IsEmpty ? b : Rect.Union(placedUnion, b);
            }

            if (placedUnion.IsEmpty)
                return "skipped=no-placed-envelope";

            double oldX = _doc.PlacementArea.OriginX;
            double oldY = _doc.PlacementArea.OriginY;
            double oldW = _doc.PlacementArea.WidthMm;
            double oldH = _doc.PlacementArea.HeightMm;
            double oldResultLength = result?.UsedLengthMm ?? 0;
            double newX = oldX;
            // Example: with origin 0 and an envelope from 120 to 2120, the slack is 120, so the
            // origin moves to 120 and the width becomes 2000. With an envelope starting at 40, the
            // slack is 40, the origin stays at 0 and the width becomes 2120.
            double leftSlack = placedUnion.Left - oldX;

            if (leftSlack > 50)
                newX = placedUnion.Left;

            // An envelope that ends at or before the origin still gives a width of 1 mm rather
            // than zero or a negative value.
            double right = Math.Max(placedUnion.Right, newX + 1);
            double newW = Math.Max(1, right - newX);

            // The area is left alone only when the origin moves by at most 0.5 mm and the new
            // width is within 0.5 mm of both the old width and the result length. Old width 2000,
            // new width 2000.3 and result length 2000 leave it unchanged; a result length of 1990
            // causes a rewrite.
            if (!(Math.Abs(newX - oldX) > 0.5) && Math.Abs(newW - oldW) <= 0.5 && Math.Abs(newW - oldResultLength) <= 0.5)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "unchanged, width={0:0.###}, result-L={1:0.###}, originX={2:0.###}, placed-envelope=({3:0.###},{4:0.###})-({5:0.###},{6:0.###})",
                    oldW, oldResultLength, oldX, placedUnion.Left, placedUnion.Top, placedUnion.Right, placedUnion.Bottom);
            }

            _doc.PlacementArea.OriginX = newX;
            _doc.PlacementArea.WidthMm = newW;
            _doc.PlacementArea.HeightMm = Math.Max(1, oldH);

            if (result != null)
                result.UsedLengthMm = newW;

            // Either box may be null, so each is checked before its text is set with invariant
            // culture and up to two decimals.
            if (PlacementWidthBox != null)
                PlacementWidthBox.Text = _doc.PlacementArea.WidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            if (PlacementHeightBox != null)
                PlacementHeightBox.Text = _doc.PlacementArea.HeightMm.ToString("0.##", CultureInfo.InvariantCulture);

            return string.Format(
                CultureInfo.InvariantCulture,
                "originX={0:0.###}->{1:0.###}, width={2:0.###}->{3:0.###}, result-L={4:0.###}->{5:0.###}, left-slack-820={6:0.###}, originY={7:0.###}, height={8:0.###}->{9:0.###}, placed-envelope=({10:0.###},{11:0.###})-({12:0.###},{13:0.###})",
                oldX, _doc.PlacementArea.OriginX,
                oldW, _doc.PlacementArea.WidthMm,
                oldResultLength, result?.UsedLengthMm ?? _doc.PlacementArea.WidthMm,
                leftSlack, oldY,
                oldH, _doc.PlacementArea.HeightMm,
                placedUnion.Left, placedUnion.Top, placedUnion.Right, placedUnion.Bottom);
        }

        /// <summary>
        /// Resets the placement area to start at 0,0. A positive usedLengthMm becomes the new
        /// width, with at least 1 mm, while zero or a negative value keeps the old width. The
        /// height is kept but raised to 1 mm if smaller, and both boxes are updated. The envelope
        /// of the non-shelf pieces is only reported in the summary and does not size the area.
        /// Example: origin (-25,0), size 3000x1200 and usedLengthMm 2480 give origin (0,0) and size
        /// 2480x1200.
        /// </summary>
        private string NormalizeDeepNestPostDocumentPlacementArea773(double usedLengthMm)
        {
            // Qui allineo solo la geometria visuale/controlli a [0,0,usedL,H] dopo la preview.
            if (_doc?.PlacementArea == null)
                return "-";

            double oldX = _doc.PlacementArea.OriginX;
            double oldY = _doc.PlacementArea.OriginY;
            double oldW = _doc.PlacementArea.WidthMm;
            double oldH = _doc.PlacementArea.HeightMm;
            double newW = oldW;

            if (usedLengthMm > 0)
                newW = Math.Max(1, usedLengthMm);

            _doc.PlacementArea.OriginX = 0;
            _doc.PlacementArea.OriginY = 0;
            _doc.PlacementArea.WidthMm = newW;
            _doc.PlacementArea.HeightMm = Math.Max(1, oldH);

            if (PlacementWidthBox != null)
                PlacementWidthBox.Text = _doc.PlacementArea.WidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            if (PlacementHeightBox != null)
                PlacementHeightBox.Text = _doc.PlacementArea.HeightMm.ToString("0.##", CultureInfo.InvariantCulture);

            var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new List<IsoPiece>());
            var placed = _doc.Pieces.Where(p => p != null && !shelfSet.Contains(p)).ToList();
            Rect placedUnion = Rect.Empty;
            foreach (var p in placed)
            {
                Rect b = ComputePieceBoundsWorld(p);
                if (!b.IsEmpty)
                    placedUnion = placedUnion.IsEmpty ? b : Rect.Union(placedUnion, b);
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                "origin=({0:0.###},{1:0.###})->(0,0), size={2:0.###}x{3:0.###}->{4:0.###}x{5:0.###}, placed-envelope={6}",
                oldX, oldY, oldW, oldH,
                _doc.PlacementArea.WidthMm, _doc.PlacementArea.HeightMm,
                placedUnion.IsEmpty
                    ? "-"
                    : string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###})-({2:0.###},{3:0.###})", placedUnion.Left, placedUnion.Top, placedUnion.Right, placedUnion.Bottom));
        }

        /// <summary>
        /// A null piece, an empty area or empty piece bounds all count as outside, so such a piece
        /// is flagged rather than passed. Otherwise each edge may stick out by the tolerance: with
        /// the area's left edge at 0 and a 0.5 mm tolerance, a left edge at -0.4 passes and one at
        /// -0.6 fails.
        /// </summary>
        private bool PieceOutsideDeepNestBorderTolerance681(IsoPiece? piece, Rect area, double toleranceMm)
        {
            if (piece == null || area.IsEmpty)
                return true;

            Rect b = ComputePieceBoundsWorld(piece);
            if (b.IsEmpty)
                return true;

            double tol = Math.Max(0, toleranceMm);

            return b.Left < area.Left - tol ||
                   b.Top < area.Top - tol ||
                   b.Right > area.Right + tol ||
                   b.Bottom > area.Bottom + tol;
        }

        /// <summary>
        /// Status files go under PriveVia\NestingBenchmarks in the Documents folder, or in local
        /// application data when the Documents path comes back blank. The folder is not created
        /// here; the status writer creates it.
        /// </summary>
        private static string GetDeepNestWorkflowFolder681()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (string.IsNullOrWhiteSpace(root))
                root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return System.IO.Path.Combine(root, "PriveVia", "NestingBenchmarks");
        }

        private static string JsonEscape681(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new System.Text.StringBuilder(value.Length + 16);

            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (char.IsControl(ch))
                            sb.Append("\\u" + ((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(ch);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Compares two paths as full paths without case, so a relative path and an absolute path
        /// to the same file match. If GetFullPath throws on a malformed path, the trimmed strings
        /// are compared instead. A blank side always gives false.
        /// </summary>
        private static bool AreSameDeepNestTraceFile1045(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            try
            {
                return string.Equals(
                    System.IO.Path.GetFullPath(left),
                    System.IO.Path.GetFullPath(right),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns only the file name for the trace log, falls back to the trimmed path if that
        /// fails, and returns "-" for blank input.
        /// </summary>
        private static string FormatDeepNestTraceFile1045(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "-";

            try
            {
                return System.IO.Path.GetFileName(path) ?? path.Trim();
            }
            catch
            {
                return path.Trim();
            }
        }

        private static string FormatDeepNestTraceValue1045(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }

        /// <summary>
        /// Zero, negative, NaN and infinite lengths print as "-"; the !(value &gt; 0) form also
        /// catches NaN. The value 1234.5678 prints as "1234.568 mm".
        /// </summary>
        private static string FormatDeepNestTraceLength1045(double value)
        {
            if (!(value > 0) || !double.IsFinite(value))
                return "-";

            return value.ToString("0.###", CultureInfo.InvariantCulture) + " mm";
        }


        /// <summary>
        /// Writes the outcome of a Deepnest placement and its validation to text and JSON status
        /// files and logs a trace line. Any exception during the write is caught and logged, so it
        /// never reaches the caller.
        /// </summary>
        private void WriteDeepNestExternalWorkflowStatus680(ExperimentalNestingResult result, DeepNestPostDocumentValidationResult681 validationResult, string state, string validation, double borderToleranceMm, string strictBoundaryState, string strictBoundaryFailure)
        {
            // The error log reports this tag. It is 681 unless the strategy is the external gate
            // strategy, which switches it to 779.
            int locatorPatch = 681;

            try
            {
                string folder = GetDeepNestWorkflowFolder681();
                System.IO.Directory.CreateDirectory(folder);

                string updated = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
                bool internalDeepNestAdvisory = IsDeepNestInternalPostDocumentPreviewStrategy691(result.StrategyName);
                locatorPatch = IsDeepNestExternalPostDocumentGateStrategy778(result.StrategyName) ? 779 : 681;
                string source = internalDeepNestAdvisory
                    ? FormatDeepNestInternalSourceForLog691(result.StrategyName)
                    : FormatDeepNestExternalSourceForLog679(result.StrategyName);
                string sourceFile = result.DeepNestExternalSourceFilePath ?? string.Empty;
                // Lengths are clamped at 0. Each delta is the applied length minus a reference
                // length, and it is 0 when that reference is 0. A displayed length of 2000 and an
                // applied length of 2012.5 give a delta of 12.5.
                double displayedLengthMm1045 = Math.Max(0, result.DeepNestDisplayedBestLengthMm1045);
                double selectedLengthMm1045 = Math.Max(0, result.DeepNestSelectedLengthMm1045);
                double appliedLengthMm1045 = Math.Max(0, result.UsedLengthMm);
                double displayedDeltaMm1045 = displayedLengthMm1045 > 0 ? appliedLengthMm1045 - displayedLengthMm1045 : 0;
                double selectedDeltaMm1045 = selectedLengthMm1045 > 0 ? appliedLengthMm1045 - selectedLengthMm1045 : 0;
                // Tells whether the displayed best file and the applied source file are the same
                // file, using the full-path comparison.
                bool sameBestFileMatchesSelected1045 = AreSameDeepNestTraceFile1045(result.DeepNestDisplayedBestFilePath1045, sourceFile);

                string txt =
                    "PriveVia / DeepNest external workflow status - PATCH " + locatorPatch.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "state=" + state + "\n" +
                    "updated-utc=" + updated + "\n" +
                    "source=" + source + "\n" +
                    "source-file=" + (string.IsNullOrWhiteSpace(sourceFile) ? "-" : sourceFile) + "\n" +
                    "displayed-best-mode=" + FormatDeepNestTraceValue1045(result.DeepNestDisplayedBestMode1045) + "\n" +
                    "displayed-best-file=" + (string.IsNullOrWhiteSpace(result.DeepNestDisplayedBestFilePath1045) ? "-" : result.DeepNestDisplayedBestFilePath1045) + "\n" +
                    "displayed-best-length-mm=" + displayedLengthMm1045.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "selected-length-mm=" + selectedLengthMm1045.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "placements=" + result.Placements.Count.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "length-mm=" + result.UsedLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "best-file-matches-selected=" + (sameBestFileMatchesSelected1045 ? "si" : "no") + "\n" +
                    "displayed-to-applied-delta-mm=" + displayedDeltaMm1045.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "selected-to-applied-delta-mm=" + selectedDeltaMm1045.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "collisioniDocumento=" + validationResult.CollisionCount.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "fuoriDocumento=" + validationResult.OutsideCount.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "validation=" + validation + "\n" +
                    "border-tolerance-mm=" + borderToleranceMm.ToString("0.###", CultureInfo.InvariantCulture) + "\n" +
                    "strict-boundary=" + strictBoundaryState + "\n" +
                    "strict-boundary-failure=" + (string.IsNullOrWhiteSpace(strictBoundaryFailure) ? "-" : strictBoundaryFailure) + "\n";

                // Every text value goes through JsonEscape681, and numbers use invariant culture,
                // so the decimal separator is always a dot.
                string json =
                    "{\n" +
                    "  \"schema\": \"PriveVia.DeepNestExternalStatus.v1\",\n" +
                    "  \"patch\": " + locatorPatch.ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"state\": \"" + JsonEscape681(state) + "\",\n" +
                    "  \"updatedUtc\": \"" + JsonEscape681(updated) + "\",\n" +
                    "  \"source\": \"" + JsonEscape681(source) + "\",\n" +
                    "  \"sourceFile\": \"" + JsonEscape681(sourceFile) + "\",\n" +
                    "  \"displayedBestMode\": \"" + JsonEscape681(result.DeepNestDisplayedBestMode1045) + "\",\n" +
                    "  \"displayedBestFile\": \"" + JsonEscape681(result.DeepNestDisplayedBestFilePath1045) + "\",\n" +
                    "  \"displayedBestLengthMm\": " + displayedLengthMm1045.ToString("0.###", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"selectedLengthMm\": " + selectedLengthMm1045.ToString("0.###", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"placements\": " + result.Placements.Count.ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"lengthMm\": " + result.UsedLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"bestFileMatchesSelected\": " + (sameBestFileMatchesSelected1045 ? "true" : "false") + ",\n" +
                    "  \"displayedToAppliedDeltaMm\": " + displayedDeltaMm1045.ToString("0.###", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"selectedToAppliedDeltaMm\": " + selectedDeltaMm1045.ToString("0.###", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"collisioniDocumento\": " + validationResult.CollisionCount.ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"fuoriDocumento\": " + validationResult.OutsideCount.ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"validation\": \"" + JsonEscape681(validation) + "\",\n" +
                    "  \"borderToleranceMm\": " + borderToleranceMm.ToString("0.###", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"strictBoundary\": \"" + JsonEscape681(strictBoundaryState) + "\",\n" +
                    "  \"strictBoundaryFailure\": \"" + JsonEscape681(strictBoundaryFailure) + "\"\n" +
                    "}\n";

                // The PATCH681 pair is always written, the tagged pair only when the tag is not
                // 681, and the generic DeepNest_STATUS pair last. Every file written in one call
                // gets the same text and JSON.
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "DeepNest_STATUS_PATCH681.txt"), txt, Encoding.UTF8);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "DeepNest_STATUS_PATCH681.json"), json, Encoding.UTF8);

                // PATCH 773/774/775: to avoid stale status from older Deepnest flows, also refresh the current visible patch file.
                if (locatorPatch != 681)
                {
                    string locatorTag = "PATCH" + locatorPatch.ToString(CultureInfo.InvariantCulture);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "DeepNest_STATUS_" + locatorTag + ".txt"), txt, Encoding.UTF8);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "DeepNest_STATUS_" + locatorTag + ".json"), json, Encoding.UTF8);
                }

                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "DeepNest_STATUS.txt"), txt, Encoding.UTF8);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "DeepNest_STATUS.json"), json, Encoding.UTF8);
                // The trace line shows file names only and prints missing lengths as "-", while
                // the files keep full paths and numeric zeros.
                Log("PATCH 1045 DEEPNEST BEST TRACE: stage=applied" +
                    ", displayed-file=" + FormatDeepNestTraceFile1045(result.DeepNestDisplayedBestFilePath1045) +
                    ", displayed-L=" + FormatDeepNestTraceLength1045(displayedLengthMm1045) +
                    ", selected-file=" + FormatDeepNestTraceFile1045(sourceFile) +
                    ", selected-L=" + FormatDeepNestTraceLength1045(selectedLengthMm1045) +
                    ", applied-L=" + FormatDeepNestTraceLength1045(appliedLengthMm1045) +
                    ", same-file=" + (sameBestFileMatchesSelected1045 ? "si" : "no") +
                    ", " + $"delta-displayed={displayedDeltaMm1045:0.###} mm, " +
                    $"delta-selected={selectedDeltaMm1045:0.###} mm, " +
                    $"collisioni={validationResult.CollisionCount}, fuori={validationResult.OutsideCount}, validation={validation}.");
            }
            catch (Exception ex)
            {
                LogNestingDiagnostic("PATCH " + locatorPatch.ToString(CultureInfo.InvariantCulture) + " DEEPNEST STATUS: write failed, motivo=" + ex.Message);
            }
        }

        // END PATCH 681
    }
}
