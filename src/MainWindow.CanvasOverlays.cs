/*
 * Draws the per-redraw overlays on CutCanvas and handles a few editing, print and export commands.
 * The overlays are notches, holes, butterfly symmetry axes, the placement area ("Materasso") with
 * its label, the demo watermark, the zoom-window rubber band and the right-drag throw arrow. World
 * positions in mm are offset by the piece's OffsetX/OffsetY and projected with WorldToScreen;
 * zoom-window and throw coordinates are already in screen pixels. Several overlays reuse one
 * cached shape created with ??= and only update its geometry, so each call expects that shape not
 * to be a child of CutCanvas already. Deleting a contour point keeps segment flags, the start
 * index and linked notches consistent, and print and PDF export are blocked for demo licenses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DrawPoint = System.Windows.Point;
using DrawVector = System.Windows.Vector;
using DrawPolygon = System.Windows.Shapes.Polygon;
using PriveVia.Models;
using PriveVia.Services;
using Application = System.Windows.Application;
using ColorConverter = System.Windows.Media.ColorConverter;
using FlowDirection = System.Windows.FlowDirection;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using RectangleShape = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextDataFormat = System.Windows.TextDataFormat;
using UserControl = System.Windows.Controls.UserControl;
using Vector = System.Windows.Vector;
using Window = System.Windows.Window;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Minimum on-screen notch length and width in pixels, turned into mm by dividing by
        /// _scale. For example, at _scale 2 a 5 mm notch is 10 px, which is below 14, so it is
        /// drawn 7 mm long.
        /// </summary>
        private const double NotchVisualMinLengthScreen = 14.0;
        private const double NotchVisualMinLineWidthScreen = 10.0;

        private void DrawNotch(IsoPiece piece, IsoNotch notch)
        {
            if (!_settings.ShowNotches)
            {
                return;
            }

            // Selection is tested by reference, so only this exact notch instance counts as
            // selected, not an equal copy.
            bool selected = ReferenceEquals(notch, _selectedNotch);
            Brush brush = selected ? Brushes.Lime : (notch.IsInternal ? Brushes.Red : Brushes.DarkOrange);
            double strokeThickness = selected ? 4 : 2.5;

            Point basePoint = new Point(
                notch.Position.X + piece.OffsetX,
                notch.Position.Y + piece.OffsetY);

            // (ux, uy) is the unit direction of AngleDeg, and (wx, wy) is that direction turned 90
            // degrees, which gives the notch's width axis.
            double radians = notch.AngleDeg * Math.PI / 180.0;

            double ux = Math.Cos(radians);
            double uy = Math.Sin(radians);

            double wx = -uy;
            double wy = ux;

            // These enlarged values only affect drawing; the notch's stored Size and Width are
            // never changed.
            double size = notch.Size;
            double width = notch.Width;
            if (notch.Size * _scale < NotchVisualMinLengthScreen)
            {
                size = NotchVisualMinLengthScreen / _scale;
            }

            if (notch.Width * _scale < NotchVisualMinLineWidthScreen)
            {
                width = NotchVisualMinLineWidthScreen / _scale;
            }

            Point tip = new Point(
                basePoint.X + ux * size,
                basePoint.Y + uy * size);

            // A slit is a straight line from the base to the angle tip, or to EndPosition when one
            // is set. Its minimum length is enforced after projection, in pixels.
            if (notch.Type == NotchType.Slit)
            {
                if (notch.EndPosition != null)
                {
                    tip = new Point(
                        notch.EndPosition.X + piece.OffsetX,
                        notch.EndPosition.Y + piece.OffsetY);
                }

                Point startScreen = WorldToScreen(basePoint);
                Point endScreen = WorldToScreen(tip);
                double vectorX = endScreen.X - startScreen.X;
                double vectorY = endScreen.Y - startScreen.Y;
                double slitLength = Math.Sqrt(vectorX * vectorX + vectorY * vectorY);
                // A slit 7 px long is stretched by 14 / 7 = 2 along the same direction, to 14 px.
                // Near-zero lengths are skipped so the division never runs on 0.
                if (slitLength < 14.0 && slitLength > 0.001)
                {
                    double visualLengthScale = 14.0 / slitLength;
                    endScreen = new Point(
                        startScreen.X + vectorX * visualLengthScale,
                        startScreen.Y + vectorY * visualLengthScale);
                }

                Line slitGeometry = new Line
                {
                    X1 = startScreen.X,
                    Y1 = startScreen.Y,
                    X2 = endScreen.X,
                    Y2 = endScreen.Y,
                    Stroke = brush,
                    StrokeThickness = strokeThickness
                };
                CutCanvas.Children.Add(slitGeometry);
                return;
            }

            // A rectangular notch is drawn as an open V: two corners half a width either side of
            // the base, both joined to the tip.
            if (notch.Type == NotchType.Rectangular)
            {
                // When EndPosition is set, the direction comes from base to end and overrides
                // AngleDeg, and the width axis is rebuilt from it.
                if (notch.EndPosition != null)
                {
                    Point end = new Point(
                        notch.EndPosition.X + piece.OffsetX,
                        notch.EndPosition.Y + piece.OffsetY);

                    double dx = end.X - basePoint.X;
                    double dy = end.Y - basePoint.Y;
                    double actualLength = Math.Sqrt(dx * dx + dy * dy);

                    // A zero-length base-to-end vector keeps the angle-based direction and tip
                    // instead of dividing by zero.
                    if (actualLength > 0.000001)
                    {
                        ux = dx / actualLength;
                        uy = dy / actualLength;

                        wx = -uy;
                        wy = ux;

                        tip = end;
                        // If the real end is under 14 px away on screen, the tip falls back to
                        // base plus the already enlarged size, so the V stays visible.
                        if (actualLength * _scale < 14)
                        {
                            tip = new Point(
                                basePoint.X + ux * size,
                                basePoint.Y + uy * size);
                        }
                    }
                }

                Point p1Rect = new Point(
                    basePoint.X + wx * width / 2.0,
                    basePoint.Y + wy * width / 2.0);

                Point p2Rect = new Point(
                    basePoint.X - wx * width / 2.0,
                    basePoint.Y - wy * width / 2.0);

                Point s1Rect = WorldToScreen(p1Rect);
                Point tipRect = WorldToScreen(tip);
                Point s2Rect = WorldToScreen(p2Rect);

                Polyline rectGeometry = new Polyline { Stroke = brush, StrokeThickness = strokeThickness };
                rectGeometry.Points.Add(s1Rect);
                rectGeometry.Points.Add(tipRect);
                rectGeometry.Points.Add(s2Rect);

                CutCanvas.Children.Add(rectGeometry);
                return;
            }

            // Any other notch type is a filled dot centred on the base point, 11 px wide when
            // selected and 7 px otherwise.
            Point screenBase = WorldToScreen(basePoint);

            Ellipse dot = new Ellipse
            {
                Width = selected ? 11 : 7,
                Height = selected ? 11 : 7,
                Fill = brush
            };

            Canvas.SetLeft(dot, screenBase.X - dot.Width / 2.0);
            Canvas.SetTop(dot, screenBase.Y - dot.Height / 2.0);
            CutCanvas.Children.Add(dot);
        }


        private void DrawHole(IsoPiece p, IsoHole h)
        {
            if (!_settings.ShowHoles)
            {
                return;
            }

            Point c = WorldToScreen(new Point(h.Center.X + p.OffsetX, h.Center.Y + p.OffsetY));
            // The radius in pixels is half the diameter times _scale, but at least 4 px. For
            // example, a 2 mm hole at _scale 3 gives 3 px and is drawn at 4 px.
            double r = Math.Max(4, h.Diameter * _scale / 2.0);

            Ellipse el = new Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                Stroke = ReferenceEquals(_selectedEntity, h) ? Brushes.OrangeRed : Brushes.LimeGreen,
                StrokeThickness = ReferenceEquals(_selectedEntity, h) ? 3 : 2
            };

            Canvas.SetLeft(el, c.X - r);
            Canvas.SetTop(el, c.Y - r);
            CutCanvas.Children.Add(el);
        }

        /// <summary>
        /// Axes are drawn only when the global setting and the piece's ButterflyCutEnabled flag are
        /// both on. The stored axis value is offset by the piece offset, and the line spans the
        /// piece's Bounds.
        /// </summary>
        private void DrawButterflyAxis(IsoPiece p)
        {
            if (!_settings.ShowButterflyAxis)
            {
                return;
            }

            if (!p.ButterflyCutEnabled)
            {
                return;
            }

            Rect b = p.Bounds;
            if (b.IsEmpty)
            {
                return;
            }

            if (p.SymmetryAxisX.HasValue)
            {
                double x = p.SymmetryAxisX.Value + p.OffsetX;
                Point a1 = WorldToScreen(new Point(x, b.Top));
                Point a2 = WorldToScreen(new Point(x, b.Bottom));
                DrawAxisLine(a1, a2);
            }

            if (p.SymmetryAxisY.HasValue)
            {
                double y = p.SymmetryAxisY.Value + p.OffsetY;
                Point a1 = WorldToScreen(new Point(b.Left, y));
                Point a2 = WorldToScreen(new Point(b.Right, y));
                DrawAxisLine(a1, a2);
            }
        }

        /// <summary>
        /// Draws a dashed magenta line between two points that are already in screen coordinates.
        /// </summary>
        private void DrawAxisLine(Point a, Point b)
        {
            Line line = new Line
            {
                X1 = a.X,
                Y1 = a.Y,
                X2 = b.X,
                Y2 = b.Y,
                Stroke = Brushes.Magenta,
                StrokeThickness = 2,
                StrokeDashArray = Dash8By5
            };
            CutCanvas.Children.Add(line);
        }

        /// <summary>
        /// The two opposite corners are projected separately, and Min/Abs rebuild a positive
        /// rectangle whatever direction WorldToScreen gives each axis.
        /// </summary>
        private void DrawPlacementArea()
        {
            if (_doc?.PlacementArea == null)
            {
                return;
            }

            IsoPiece.PlacementArea area = _doc.PlacementArea;
            Brush fill = BrushFromSetting(_settings.PlacementFillColor, PlacementDefaultFillBrush);
            Brush stroke = BrushFromSetting(_settings.PlacementStrokeColor, Brushes.Gold);
            Point origin = WorldToScreen(new Point(area.OriginX, area.OriginY));
            Point opposite = WorldToScreen(new Point(area.OriginX + area.WidthMm, area.OriginY + area.HeightMm));
            double left = Math.Min(origin.X, opposite.X);
            double top = Math.Min(origin.Y, opposite.Y);
            double width = Math.Abs(opposite.X - origin.X);
            double height = Math.Abs(opposite.Y - origin.Y);

            RectangleShape areaVisual = _placementAreaVisual ??= new RectangleShape { StrokeThickness = 2, IsHitTestVisible = false };
            areaVisual.Width = width;
            areaVisual.Height = height;
            areaVisual.Stroke = stroke;
            areaVisual.Fill = fill;
            Canvas.SetLeft(areaVisual, left);
            Canvas.SetTop(areaVisual, top);
            CutCanvas.Children.Add(areaVisual);

            TextBlock label = _placementAreaLabelVisual ??= new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false
            };
            // The label text is rebuilt only when the size differs from the cached values (exact
            // double comparison); otherwise only the colour and position are updated.
            if (_placementAreaLabelWidth != area.WidthMm || _placementAreaLabelHeight != area.HeightMm)
            {
                label.Text = $"Materasso {area.WidthMm:0} x {area.HeightMm:0} mm";
                _placementAreaLabelWidth = area.WidthMm;
                _placementAreaLabelHeight = area.HeightMm;
            }
            label.Foreground = stroke;
            Canvas.SetLeft(label, left + 8);
            Canvas.SetTop(label, top + 6);
            CutCanvas.Children.Add(label);
        }

        /// <summary>
        /// The watermark sits at a fixed canvas position (250, 350) rather than a world point, so
        /// panning and zooming do not move it.
        /// </summary>
        private void DrawDemoWatermark()
        {
            if (!LicenseService.Current.IsDemo)
            {
                return;
            }

            TextBlock t = _demoWatermarkVisual ??= new TextBlock
            {
                Text = "PRIVEVIA DEMO",
                FontSize = 72,
                FontWeight = FontWeights.Bold,
                Opacity = 0.08,
                Foreground = Brushes.White,
                RenderTransform = new RotateTransform(-25)
            };
            Canvas.SetLeft(t, 250);
            Canvas.SetTop(t, 350);
            CutCanvas.Children.Add(t);
        }

        private void DrawZoomWindowOverlay()
        {
            // _zoomWindowStart and _zoomWindowEnd are used directly as canvas pixels, so they must
            // be stored in screen space.
            if (!_zoomWindowMode)
            {
                return;
            }

            double left = Math.Min(_zoomWindowStart.X, _zoomWindowEnd.X);
            double top = Math.Min(_zoomWindowStart.Y, _zoomWindowEnd.Y);
            double width = Math.Abs(_zoomWindowEnd.X - _zoomWindowStart.X);
            double height = Math.Abs(_zoomWindowEnd.Y - _zoomWindowStart.Y);

            RectangleShape r = _zoomWindowVisual ??= new RectangleShape
            {
                Stroke = Brushes.Gold,
                StrokeThickness = 2,
                Fill = ZoomWindowFillBrush,
                IsHitTestVisible = false
            };
            r.Width = width;
            r.Height = height;
            Canvas.SetLeft(r, left);
            Canvas.SetTop(r, top);
            CutCanvas.Children.Add(r);
        }

        /// <summary>
        /// Both coordinates must be within 1e-6 of zero to count as the origin.
        /// </summary>
        private bool IsZero(IsoPoint p) => Math.Abs(p.X) < 0.000001 && Math.Abs(p.Y) < 0.000001;

        /// <summary>
        /// Shown only during a right-mouse throw that has a piece and a drag of at least 3 px. The
        /// drag colour is OrangeRed when _throwWillCollideSoon is set, otherwise LimeGreen.
        /// </summary>
        private void DrawThrowDirectionOverlay()
        {
            if (!_isRightMouseThrowing)
            {
                return;
            }

            if (_throwPiece == null)
            {
                return;
            }

            Vector delta = _throwCurrentScreen - _throwStartScreen;
            if (delta.Length < 3)
            {
                return;
            }

            Brush brush = _throwWillCollideSoon ? Brushes.OrangeRed : Brushes.LimeGreen;
            Line visual = _throwDirectionLineVisual ??= new Line
            {
                StrokeThickness = 2.5,
                StrokeDashArray = Dash6By4,
                IsHitTestVisible = false
            };
            visual.X1 = _throwStartScreen.X;
            visual.Y1 = _throwStartScreen.Y;
            visual.X2 = _throwCurrentScreen.X;
            visual.Y2 = _throwCurrentScreen.Y;
            visual.Stroke = brush;
            CutCanvas.Children.Add(visual);

            // The 3 px check above ensures delta is not zero, so Normalize yields a real unit
            // vector for the arrowhead.
            delta.Normalize();

            Vector ortho = new Vector(-delta.Y, delta.X);
            // The arrowhead tip is on the cursor, and its base is 12 px back along the drag with
            // half-width 12 × 0.45 = 5.4 px each side.
            double head = 12;
            Point tip = _throwCurrentScreen;
            Point p1 = tip - delta * head + ortho * (head * 0.45);
            Point p2 = tip - delta * head - ortho * (head * 0.45);

            DrawPolygon arrowVisual = _throwDirectionArrowVisual ??= new DrawPolygon
            {
                Points = new PointCollection { tip, p1, p2 },
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            // The collection filled at creation only seeds the cached polygon; its three points
            // are overwritten on every call.
            arrowVisual.Points[0] = tip;
            arrowVisual.Points[1] = p1;
            arrowVisual.Points[2] = p2;
            arrowVisual.Fill = brush;
            arrowVisual.Stroke = brush;
            CutCanvas.Children.Add(arrowVisual);
        }

        /// <summary>
        /// Parses with the invariant culture, so "1200.5" is accepted and "1200,5" fails. A box
        /// that fails to parse leaves its dimension unchanged, and parsed values are raised to at
        /// least 1 mm.
        /// </summary>
        private void ApplyPlacementArea_Click(object sender, RoutedEventArgs e)
        {
            if (_doc?.PlacementArea == null)
            {
                return;
            }

            if (double.TryParse(PlacementWidthBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double w))
            {
                _doc.PlacementArea.WidthMm = Math.Max(1, w);
            }

            if (double.TryParse(PlacementHeightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double h))
            {
                _doc.PlacementArea.HeightMm = Math.Max(1, h);
            }

            // Clears _autoNestBaseSnapshot so it is not reused after the placement size changes.
            _autoNestBaseSnapshot = null;
            Log($"Materasso modificato: {_doc.PlacementArea.WidthMm:0} x {_doc.PlacementArea.HeightMm:0} mm");
            Redraw();
        }

        private void UpdatePlacementAreaBoxes()
        {
            if (_doc?.PlacementArea == null)
            {
                return;
            }

            // The "0.##" invariant format shows up to two decimals with a '.' separator, which
            // ApplyPlacementArea_Click can parse back.
            PlacementWidthBox.Text = _doc.PlacementArea.WidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            PlacementHeightBox.Text = _doc.PlacementArea.HeightMm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the placement area to the union of every non-empty piece bounds; pieces with empty
        /// bounds are ignored. It updates only the model and the log, not the text boxes or the
        /// canvas.
        /// </summary>
        private void FitPlacementAreaToPieces()
        {
            if (_doc == null || _doc.Pieces.Count == 0)
            {
                return;
            }

            Rect bounds = Rect.Empty;
            foreach (IsoPiece p in _doc.Pieces)
            {
                Rect pb = p.Bounds;
                if (pb.IsEmpty)
                {
                    continue;
                }

                // The first non-empty rectangle is assigned rather than unioned, so the result is
                // built only from real piece bounds.
                if (bounds.IsEmpty)
                {
                    bounds = pb;
                }
                else
                {
                    bounds.Union(pb);
                }
            }

            if (bounds.IsEmpty)
            {
                return;
            }

            _doc.PlacementArea.OriginX = bounds.Left;
            _doc.PlacementArea.OriginY = bounds.Top;
            _doc.PlacementArea.WidthMm = bounds.Width;
            _doc.PlacementArea.HeightMm = bounds.Height;

            Log(string.Format(LocalizationService.T("Materasso impostato sul piazzato: {0:0} x {1:0} mm"), _doc.PlacementArea.WidthMm, _doc.PlacementArea.HeightMm));
        }

        /// <summary>
        /// Deletes the contour vertex nearest the mouse on the selected piece and returns true only
        /// when a point was removed. The mouse is moved into piece-local space first, because
        /// contour points are stored without the offset.
        /// </summary>
        private bool DeletePointOnSelectedPiece(Point mouseWorldPos)
        {
            if (_selectedPiece == null || _selectedPiece.Contour.Count == 0)
            {
                return false;
            }

            IsoPiece piece = _selectedPiece;
            Point mouseLocalPos = new Point(mouseWorldPos.X - piece.OffsetX, mouseWorldPos.Y - piece.OffsetY);
            int nearestPointIndex = -1;
            double nearestDistanceMm = double.PositiveInfinity;

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                IsoPoint point = piece.Contour[i];
                if (!IsValidPoint(point))
                {
                    continue;
                }

                double dx = point.X - mouseLocalPos.X;
                double dy = point.Y - mouseLocalPos.Y;
                double distanceMm = Math.Sqrt(dx * dx + dy * dy);
                if (distanceMm < nearestDistanceMm)
                {
                    nearestDistanceMm = distanceMm;
                    nearestPointIndex = i;
                }
            }

            // The pick radius is 11 screen pixels in mm, clamped to 0.6–8 mm. At _scale 2 it is
            // 5.5 mm; at _scale 0.5 it would be 22 mm and is cut to 8 mm.
            double pickRadiusMm = Math.Clamp(11.0 / Math.Max(_scale, 0.001), 0.6, 8.0);
            if (nearestPointIndex < 0 || nearestDistanceMm > pickRadiusMm)
            {
                return false;
            }

            // Points failing IsValidPoint split the contour into runs. This walks out from the
            // picked point to the first and last valid points of its run.
            int runStart = nearestPointIndex;
            while (runStart > 0 && IsValidPoint(piece.Contour[runStart - 1]))
            {
                runStart--;
            }

            int runEnd = nearestPointIndex;
            while (runEnd + 1 < piece.Contour.Count && IsValidPoint(piece.Contour[runEnd + 1]))
            {
                runEnd++;
            }

            int runCount = runEnd - runStart + 1;
            // A run is closed when it has at least 4 points and its last point repeats its first.
            // Its unique vertex count leaves out that closing duplicate.
            bool isClosedRun = runCount >= 4 && PointDistance(piece.Contour[runStart], piece.Contour[runEnd]) <= 0.000001;
            int uniqueVertexCount = isClosedRun ? runCount - 1 : runCount;

            // The ends of an open run cannot be deleted. A closed run must keep at least 3 unique
            // vertices and an open run at least 2 points, so smaller runs are refused.
            bool touchesProtectedOpenEnd = !isClosedRun && (nearestPointIndex == runStart || nearestPointIndex == runEnd);
            if (touchesProtectedOpenEnd ||
                (isClosedRun && uniqueVertexCount <= 3) || (!isClosedRun && runCount <= 2))
            {
                Log(LocalizationService.T("Il punto non può essere eliminato: il tracciato deve conservare almeno due punti adiacenti e un contorno chiuso almeno tre vertici."));
                return false;
            }

            // Coordinates are copied before removal so linked notches can be matched to the
            // deleted location afterwards.
            IsoPoint removedPoint = new IsoPoint(piece.Contour[nearestPointIndex].X, piece.Contour[nearestPointIndex].Y);
            // The undo snapshot is taken before the contour or flags change, so one undo restores
            // the whole deletion.
            SaveUndoState();

            if (isClosedRun && (nearestPointIndex == runStart || nearestPointIndex == runEnd))
            {
                // Deleting the shared start/end vertex would leave one duplicated
                // point and make it impossible to select/edit the first node as a
                // normal point afterwards. Rebuild the contour instead: the node
                // after the deleted one becomes the new start and the closing
                // duplicate is regenerated.
                List<IsoPoint> replacement = new List<IsoPoint>();
                // Copies the run without its closing duplicate, drops the first vertex, and closes
                // the loop again on the new first vertex. For example, A,B,C,D,A becomes B,C,D,B,
                // one point shorter.
                for (int i = runStart; i < runEnd; i++)
                {
                    replacement.Add(new IsoPoint(piece.Contour[i].X, piece.Contour[i].Y));
                }
                replacement.RemoveAt(0);
                replacement = replacement.Select(point => new IsoPoint(point.X, point.Y)).ToList();
                replacement.Add(new IsoPoint(replacement[0].X, replacement[0].Y));

                // Removal goes from the end backwards so the remaining indexes in the range stay
                // valid while deleting.
                for (int i = runEnd; i >= runStart; i--)
                {
                    piece.Contour.RemoveAt(i);
                }

                for (int i = 0; i < replacement.Count; i++)
                {
                    piece.Contour.Insert(runStart + i, replacement[i]);
                }

                // Segment flags are remapped for the shortened, rotated run, and the start index
                // moves to the run's new first vertex.
                RemapSegmentIndexesAfterClosureStartDelete(piece, runStart, runEnd);
                piece.StartPointIndex = Math.Clamp(runStart, 0, Math.Max(0, piece.Contour.Count - 1));
            }
            else
            {
                // For an interior vertex, a later start index shifts down by one. A start on the
                // deleted point stays at the same index, which now holds the following point,
                // clamped to the contour length.
                piece.Contour.RemoveAt(nearestPointIndex);
                RemapSegmentIndexesAfterPointDelete(piece, nearestPointIndex);

                if (piece.StartPointIndex > nearestPointIndex)
                {
                    piece.StartPointIndex--;
                }
                else if (piece.StartPointIndex == nearestPointIndex)
                {
                    piece.StartPointIndex = Math.Clamp(nearestPointIndex, 0, Math.Max(0, piece.Contour.Count - 1));
                }
            }

            // Rectangular notches whose EndPosition lies within 0.05 mm of the deleted point are
            // removed with it; both positions are piece-local.
            List<IsoNotch> associatedNotches = piece.Notches
                .Where(notch => notch.Type == NotchType.Rectangular &&
                                notch.EndPosition != null &&
                                PointDistance(notch.EndPosition, removedPoint) <= 0.05)
                .ToList();

            foreach (IsoNotch notch in associatedNotches)
            {
                piece.Notches.Remove(notch);
            }

            // If the selected notch was removed, selection falls back to the piece so nothing
            // points at a deleted notch.
            if (_selectedNotch != null && associatedNotches.Contains(_selectedNotch))
            {
                _selectedNotch = null;
                _selectedEntity = piece;
            }

            // The collision cache is invalidated before collisions are recomputed, so the
            // recomputation sees the edited contour.
            piece.InvalidateCollisionGeometry();
            UpdateAllCollisions();
            UpdateSelectionText(null);
            return true;
        }

        private static double PointDistance(IsoPoint a, IsoPoint b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Treats segment i as the edge from point i to i+1. The two edges touching the deleted
        /// point are dropped and later indexes shift down by one. For example, deleting point 3
        /// turns flags {1,2,3,5} into {1,4}; the HashSet removes duplicates.
        /// </summary>
        private static void RemapSegmentIndexesAfterPointDelete(IsoPiece piece, int removedIndex)
        {
            List<int> Remap(IEnumerable<int> indexes)
            {
                HashSet<int> output = new HashSet<int>();
                foreach (int index in indexes)
                {
                    if (index == removedIndex || index == removedIndex - 1)
                    {
                        continue;
                    }

                    output.Add(index > removedIndex ? index - 1 : index);
                }

                return output.ToList();
            }

            piece.DisabledSegmentIndexes = Remap(piece.DisabledSegmentIndexes);
            piece.ReversedSegmentIndexes = Remap(piece.ReversedSegmentIndexes);
        }

        /// <summary>
        /// Flags before the run are kept, every flag on the rotated run's old edges is dropped, and
        /// flags after the run shift down by one. For example, with runStart 0 and oldRunEnd 4,
        /// {0,2,6} becomes {5}.
        /// </summary>
        private static void RemapSegmentIndexesAfterClosureStartDelete(IsoPiece piece, int runStart, int oldRunEnd)
        {
            List<int> Remap(IEnumerable<int> indexes)
            {
                HashSet<int> output = new HashSet<int>();
                foreach (int index in indexes)
                {
                    if (index < runStart)
                    {
                        output.Add(index);
                    }
                    else if (index > oldRunEnd - 1)
                    {
                        output.Add(index - 1);
                    }
                }

                return output.ToList();
            }

            piece.DisabledSegmentIndexes = Remap(piece.DisabledSegmentIndexes);
            piece.ReversedSegmentIndexes = Remap(piece.ReversedSegmentIndexes);
            piece.CommonLineDisabledSegmentIndexes = Remap(piece.CommonLineDisabledSegmentIndexes);
        }


        private void PrintA4_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedPrintOrPdfAllowed(LocalizationService.T("Stampa A4")))
            {
                return;
            }

            if (_doc == null || _doc.Pieces.Count == 0)
            {
                MessageBox.Show(
                    LocalizationService.T("Nessun documento da stampare."),
                    "PriveVia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            PrintDialog dialog = new PrintDialog();
            // Landscape is set before the dialog so it is shown as the default, and set again
            // afterwards so a change made in the dialog is overridden.
            dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            dialog.PrintTicket.PageOrientation = PageOrientation.Landscape;

            // When the driver reports no printable area, 1122 × 793 device-independent units (A4
            // at 96 DPI) is used. Max/Min then force landscape proportions even if the area is
            // reported as portrait.
            double pageWidth = dialog.PrintableAreaWidth > 0 ? dialog.PrintableAreaWidth : 1122;
            double pageHeight = dialog.PrintableAreaHeight > 0 ? dialog.PrintableAreaHeight : 793;
            double printWidth = Math.Max(pageWidth, pageHeight);
            double printHeight = Math.Min(pageWidth, pageHeight);

            DrawingVisual visual = BuildA4PrintVisual(printWidth, printHeight);
            dialog.PrintVisual(visual, "PriveVia");
        }

        private void ExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLicensedPrintOrPdfAllowed(LocalizationService.T("Esporta PDF")))
            {
                return;
            }

            if (_doc == null || _doc.Pieces.Count == 0)
            {
                MessageBox.Show(
                    LocalizationService.T("Nessun documento da esportare in PDF."),
                    "PriveVia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The default file name is the source file's name plus "_report.pdf", or a fixed name
            // when there is no source path.
            string datiGrezziBasePath = _doc.SourcePath;
            string defaultName = string.IsNullOrWhiteSpace(datiGrezziBasePath)
                ? "PriveVia_Report.pdf"
                : Path.GetFileNameWithoutExtension(datiGrezziBasePath) + "_report.pdf";

            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = LocalizationService.T("Esporta PDF"),
                FileName = defaultName,
                DefaultExt = ".pdf",
                Filter = LocalizationService.T("File PDF") + " (*.pdf)|*.pdf|" + LocalizationService.T("Tutti i file") + " (*.*)|*.*"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // The A4 visual is rendered at 1122 × 793 as a 150 DPI JPEG and embedded on one
                // page of 841.89 × 595.28 points, which is A4 landscape. Any failure is reported
                // in a message box instead of propagating.
                byte[] jpegBytes = RenderVisualToJpegBytes(BuildA4PrintVisual(1122, 793), 1122, 793, 150);
                WriteSinglePageImagePdf(dialog.FileName, jpegBytes, 841.89, 595.28);
                MessageBox.Show(
                    LocalizationService.T("PDF esportato correttamente."),
                    "PriveVia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    LocalizationService.T("Errore durante esportazione PDF:") + Environment.NewLine + ex.Message,
                    "PriveVia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true for non-demo licenses. For demo licenses it shows a warning that names the
        /// feature and returns false, so the caller stops.
        /// </summary>
        private bool EnsureLicensedPrintOrPdfAllowed(string featureName)
        {
            if (!LicenseService.Current.IsDemo)
            {
                return true;
            }

            MessageBox.Show(
                LocalizationService.T("Versione DEMO.") + Environment.NewLine + Environment.NewLine +
                string.Format(LocalizationService.T("La funzione {0} è disponibile solo nella versione FULL."), featureName) + Environment.NewLine +
                LocalizationService.T("Attiva il software per usare questa funzione."),
                "PriveVia DEMO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

    }
}
