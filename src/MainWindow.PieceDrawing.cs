/*
 * Renders one pattern piece onto CutCanvas as WPF shapes: the outer contour, internal marks,
 * profile points, notches, holes, the butterfly fold line, icons, the piece name and labels.
 * DrawPiece is the entry point. It picks a stroke from selection and settings, then hands off to
 * the batched contour and internal-segment painters, which merge many segments into a few frozen
 * StreamGeometry paths instead of adding one shape per segment. Piece-local points are shifted by
 * OffsetX/OffsetY and then passed through WorldToScreen. Internal segments are sorted into styles
 * by marker text found in OriginalLine. Name and label TextBlocks come from pools indexed by
 * per-pool counters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using PriveVia.Models;
using PriveVia.Services;
using WpfMediaBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouseButton = System.Windows.Input.MouseButton;
using WpfMessageBox = System.Windows.MessageBox;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Children are appended in drawing order, so later items sit above earlier ones on the
        /// canvas: contour, internal marks, points, notches, holes, fold line, icons, name, then
        /// labels on top.
        /// </summary>
        private void DrawPiece(IsoPiece p, Rect bounds)
        {
            bool selected = ReferenceEquals(p, _selectedPiece) || _selectedPieces.Contains(p);
            // Priority chain: selection wins, then the collision overlay (gold), then plain
            // WhiteSmoke when direction coloring is off. Otherwise the order is locked red,
            // butterfly magenta, clockwise lime green, and orange for everything else. Example: an
            // unselected, locked, clockwise piece with no collision and direction coloring on gets
            // red, because Locked is tested before direction.
            Brush stroke = selected ? Brushes.DeepSkyBlue : ShouldDrawCollisionOverlayForPiece855(p) ? Brushes.Gold : !_settings.ColorPiecesByDirection ? Brushes.WhiteSmoke : p.Locked ? Brushes.Red : p.ButterflyCutEnabled ? Brushes.Magenta : GetCurrentPieceClockwise(p) ? Brushes.LimeGreen : Brushes.Orange;
            double thickness = selected ? 2.3 : 1.2;

            // The contour goes first so the internal segments drawn next overlay it.
            DrawPieceContourBatched(p, stroke, thickness, selected);
            DrawInternalSegments956(p, selected, stroke);

            if (_settings.ShowProfilePoints)
            {
                // Profile points whose IsoPoint fails IsValidPoint are skipped individually; the
                // rest are still drawn.
                for (int pointIndex = 0; pointIndex < p.Contour.Count; pointIndex++)
                {
                    IsoPoint pt = p.Contour[pointIndex];
                    if (!IsValidPoint(pt))
                        continue;

                    // Contour points are piece-local, so the piece offset is added before
                    // converting to screen space.
                    Point s = WorldToScreen(new Point(pt.X + p.OffsetX, pt.Y + p.OffsetY));
                    // The start point gets a 12 px orange dot with a yellow ring; every other
                    // point is a 5 px dot tinted by selection.
                    bool isStart = pointIndex == p.StartPointIndex;
                    Ellipse e = new()
                    {
                        Width = isStart ? 12 : 5,
                        Height = isStart ? 12 : 5,
                        Fill = isStart ? Brushes.Orange : (selected ? Brushes.DeepSkyBlue : Brushes.LightGray),
                        Stroke = isStart ? Brushes.Yellow : null,
                        StrokeThickness = isStart ? 2 : 0,
                        IsHitTestVisible = false
                    };
                    // Subtracting half the ellipse size centers the dot on the screen point
                    // instead of putting its top-left corner there.
                    Canvas.SetLeft(e, s.X - e.Width / 2);
                    Canvas.SetTop(e, s.Y - e.Height / 2);
                    CutCanvas.Children.Add(e);
                }
            }

            if (_settings.ShowNotches)
            {
                for (int notchIndex = 0; notchIndex < p.Notches.Count; notchIndex++)
                {
                    IsoNotch n = p.Notches[notchIndex];
                    DrawNotch(p, n);
                }
            }

            if (_settings.ShowHoles)
            {
                for (int holeIndex = 0; holeIndex < p.Holes.Count; holeIndex++)
                {
                    IsoHole h = p.Holes[holeIndex];
                    DrawHole(p, h);
                }
            }

            DrawButterflyAxis(p);

            // The property pattern rejects null and lists shorter than two. Only the first two
            // points form the dashed fold line; any extra points are ignored.
            if (p.ButterflyFoldLine is { Count: >= 2 })
            {
                IsoPoint a = p.ButterflyFoldLine[0];
                IsoPoint b = p.ButterflyFoldLine[1];
                Point s1 = WorldToScreen(new Point(a.X + p.OffsetX, a.Y + p.OffsetY));
                Point s2 = WorldToScreen(new Point(b.X + p.OffsetX, b.Y + p.OffsetY));
                Line line = new() { X1 = s1.X, Y1 = s1.Y, X2 = s2.X, Y2 = s2.Y, Stroke = Brushes.DeepSkyBlue, StrokeThickness = 1.4, StrokeDashArray = Dash6By4, IsHitTestVisible = false };
                CutCanvas.Children.Add(line);
            }

            Rect boundsForIcons = bounds;
            if (_settings.ShowButterflyIcon && p.IsButterflySplit)
                DrawButterflyIcon(p, boundsForIcons);
            if (_settings.ShowLockedPieceIcon && p.Locked)
                DrawLockedPieceIcon(p, boundsForIcons);

            // The center of bounds goes to WorldToScreen without adding the piece offset, so
            // bounds is treated as world space with the offset already applied.
            if (_settings.ShowPieceNames && !bounds.IsEmpty)
            {
                TextBlock t = AcquirePieceNameVisual();
                t.Text = p.Name;
                t.Foreground = selected ? Brushes.DeepSkyBlue : Brushes.LightGray;
                // Measuring with unbounded space fills DesiredSize before the block is on the
                // canvas, which the centering below depends on.
                t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size sz = t.DesiredSize;
                Point s = WorldToScreen(new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2));
                Canvas.SetLeft(t, s.X - sz.Width / 2);
                Canvas.SetTop(t, s.Y - sz.Height / 2);
                CutCanvas.Children.Add(t);
            }

            DrawM31Labels(p, selected);
        }

        /// <summary>
        /// Pooled TextBlock for piece names. A new block is created only when the index has reached
        /// the pool count; otherwise an earlier one is reused. Example: count 3 and index 3 adds a
        /// fourth block, returns element 3, and leaves the index at 4. Callers must set Text and
        /// Foreground each time, because reused blocks keep old values.
        /// </summary>
        private TextBlock AcquirePieceNameVisual()
        {
            if (_pieceNameVisualPoolIndex == _pieceNameVisualPool.Count)
            {
                _pieceNameVisualPool.Add(new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(2),
                    IsHitTestVisible = false
                });
            }

            return _pieceNameVisualPool[_pieceNameVisualPoolIndex++];
        }

        /// <summary>
        /// Segments are sorted into up to five StreamGeometry batches: export ISO, grainline,
        /// stitch, imported reference and general. Each non-empty batch becomes a single Path. The
        /// if/else order sets priority, so a segment carrying both grainline and stitch markers is
        /// drawn as a grainline.
        /// </summary>
        private void DrawInternalSegments956(IsoPiece p, bool selected, Brush contourStroke)
        {
            if (p is null || p.Segments is null || p.Segments.Count == 0)
                return;

            StreamGeometry? grainlineGeometry = null;
            StreamGeometry? generalInternalGeometry = null;
            StreamGeometry? stitchGeometry = null;
            StreamGeometry? referenceGeometry = null;
            StreamGeometry? exportIsoGeometry = null;
            StreamGeometryContext? grainlineContext = null;
            StreamGeometryContext? generalInternalContext = null;
            StreamGeometryContext? stitchContext = null;
            StreamGeometryContext? referenceContext = null;
            StreamGeometryContext? exportIsoContext = null;
            int grainlineCount = 0;
            int generalInternalCount = 0;
            int stitchCount = 0;
            int referenceCount = 0;
            int exportIsoCount = 0;
            // With no settings object, grainlines are shown.
            bool showGrainlines = _settings is null || _settings.HpglImportShowGrainline;

            // The finally closes every context that was opened, even if a conversion throws. A
            // StreamGeometry must be closed before it can be frozen and rendered.
            try
            {
                for (int i = 0; i < p.Segments.Count; i++)
                {
                    IsoSegment seg = p.Segments[i];
                    // Only InternalMark segments with both endpoints present are handled here;
                    // contour edges are drawn by DrawPieceContourBatched.
                    if (seg is null || seg.A is null || seg.B is null || seg.Type != IsoEntityType.InternalMark)
                        continue;

                    // Segments marked as disabled are dropped before any other test, whatever
                    // other markers they carry.
                    if (IsHpglDisabledInternalLine1016D(seg))
                        continue;

                    if (!IsValidPoint(seg.A) || !IsValidPoint(seg.B))
                        continue;

                    // Any OriginalLine containing "HPGL" matches the reference test, including
                    // lines with the more specific markers. The reference style therefore applies
                    // only when none of the earlier branches match.
                    bool isImportedReference = IsHpglImportedInternalLine1016D(seg);
                    bool isExportIso = IsHpglExportIsoInternalLine1016E(seg);
                    bool isGrainline = IsHpglGrainlineSegment1015Z(seg);
                    bool isStitch = IsHpglStitchSegment1016M(seg);
                    // Hidden grainlines are skipped before a context is requested, so no empty
                    // grainline geometry is created.
                    if (isGrainline && !showGrainlines)
                        continue;

                    Point a = WorldToScreen(new Point(seg.A.X + p.OffsetX, seg.A.Y + p.OffsetY));
                    Point b = WorldToScreen(new Point(seg.B.X + p.OffsetX, seg.B.Y + p.OffsetY));

                    // Each batch's geometry is created lazily on its first segment, leaving
                    // untouched batches null.
                    StreamGeometryContext ctx;
                    if (isExportIso)
                    {
                        ctx = EnsureStreamGeometryContext(ref exportIsoGeometry, ref exportIsoContext);
                        exportIsoCount++;
                    }
                    else if (isGrainline)
                    {
                        ctx = EnsureStreamGeometryContext(ref grainlineGeometry, ref grainlineContext);
                        grainlineCount++;
                    }
                    else if (isStitch)
                    {
                        ctx = EnsureStreamGeometryContext(ref stitchGeometry, ref stitchContext);
                        stitchCount++;
                    }
                    else if (isImportedReference)
                    {
                        ctx = EnsureStreamGeometryContext(ref referenceGeometry, ref referenceContext);
                        referenceCount++;
                    }
                    else
                    {
                        ctx = EnsureStreamGeometryContext(ref generalInternalGeometry, ref generalInternalContext);
                        generalInternalCount++;
                    }

                    // Each segment is its own open, unfilled figure, so separate segments in one
                    // batch are never joined.
                    ctx.BeginFigure(a, isFilled: false, isClosed: false);
                    ctx.LineTo(b, isStroked: true, isSmoothJoin: false);
                }
            }
            finally
            {
                grainlineContext?.Close();
                generalInternalContext?.Close();
                stitchContext?.Close();
                referenceContext?.Close();
                exportIsoContext?.Close();
            }

            // Freezing makes the closed geometry immutable before it is attached. A null contour
            // stroke falls back to WhiteSmoke.
            if (generalInternalCount > 0 && generalInternalGeometry is not null)
            {
                generalInternalGeometry.Freeze();
                Path path = new()
                {
                    Data = generalInternalGeometry,
                    Stroke = contourStroke ?? Brushes.WhiteSmoke,
                    StrokeThickness = selected ? 1.65 : 1.05,
                    Fill = null,
                    Opacity = selected ? 1.0 : 0.95,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(path);
            }

            if (referenceCount > 0 && referenceGeometry is not null)
            {
                referenceGeometry.Freeze();
                Path path = new()
                {
                    Data = referenceGeometry,
                    Stroke = HpglReferenceStrokeBrush,
                    StrokeThickness = selected ? 1.75 : 1.15,
                    Fill = null,
                    Opacity = selected ? 1.0 : 0.90,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(path);
            }

            // Stitch lines are dashed with flat caps, so each dash ends exactly at its pattern
            // length with no cap extension.
            if (stitchCount > 0 && stitchGeometry is not null)
            {
                stitchGeometry.Freeze();
                Path path = new()
                {
                    Data = stitchGeometry,
                    Stroke = HpglStitchStrokeBrush,
                    StrokeThickness = selected ? 1.75 : 1.15,
                    StrokeDashArray = Dash5By3,
                    StrokeDashCap = PenLineCap.Flat,
                    Fill = null,
                    Opacity = selected ? 1.0 : 0.95,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(path);
            }

            // Grainlines use a thicker stroke than the other internal styles; export ISO lines
            // below are thicker still and always fully opaque.
            if (grainlineCount > 0 && grainlineGeometry is not null)
            {
                grainlineGeometry.Freeze();
                Path path = new()
                {
                    Data = grainlineGeometry,
                    Stroke = HpglGrainlineStrokeBrush,
                    StrokeThickness = selected ? 2.35 : 1.55,
                    Fill = null,
                    Opacity = selected ? 1.0 : 0.98,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(path);
            }

            if (exportIsoCount > 0 && exportIsoGeometry is not null)
            {
                exportIsoGeometry.Freeze();
                Path path = new()
                {
                    Data = exportIsoGeometry,
                    Stroke = HpglExportIsoStrokeBrush,
                    StrokeThickness = selected ? 2.65 : 1.9,
                    Fill = null,
                    Opacity = 1.0,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(path);
            }
        }

        /// <summary>
        /// Returns the already open context, or creates and opens a new geometry. Both are passed
        /// by ref, so the caller's locals hold them for later Close and Freeze.
        /// </summary>
        private static StreamGeometryContext EnsureStreamGeometryContext(ref StreamGeometry? geometry, ref StreamGeometryContext? context)
        {
            if (context is not null)
                return context;

            geometry = new StreamGeometry();
            context = geometry.Open();
            return context;
        }

        /// <summary>
        /// Case-insensitive substring test on OriginalLine; null or blank text never matches. The
        /// marker tests below follow the same pattern.
        /// </summary>
        private static bool IsHpglStitchSegment1016M(IsoSegment? seg)
        {
            return seg is not null
                && !string.IsNullOrWhiteSpace(seg.OriginalLine)
                && seg.OriginalLine!.IndexOf("HPGL_STITCH_1016M", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The grainline marker has no numeric suffix, so any OriginalLine containing
        /// "HPGL_GRAINLINE" matches.
        /// </summary>
        private static bool IsHpglGrainlineSegment1015Z(IsoSegment? seg)
        {
            return seg is not null
                && !string.IsNullOrWhiteSpace(seg.OriginalLine)
                && seg.OriginalLine!.IndexOf("HPGL_GRAINLINE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsHpglExportIsoInternalLine1016E(IsoSegment? seg)
        {
            return seg is not null
                && !string.IsNullOrWhiteSpace(seg.OriginalLine)
                && seg.OriginalLine!.IndexOf("HPGL_INTERNAL_EXPORT_ISO_1016E", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsHpglDisabledInternalLine1016D(IsoSegment? seg)
        {
            return seg is not null
                && !string.IsNullOrWhiteSpace(seg.OriginalLine)
                && seg.OriginalLine!.IndexOf("HPGL_INTERNAL_DISABLED_1016D", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Also requires the InternalMark type, unlike the other marker tests.
        /// </summary>
        private static bool IsHpglImportedInternalLine1016D(IsoSegment? seg)
        {
            // Conservador: só mexe em linhas internas importadas de HPGL.
            return seg is not null
                && seg.Type == IsoEntityType.InternalMark
                && !string.IsNullOrWhiteSpace(seg.OriginalLine)
                && seg.OriginalLine!.IndexOf("HPGL", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Appends a marker once, ignoring case. Blank input becomes "HPGL" plus the marker, and
        /// text already holding the marker comes back trimmed but otherwise unchanged. Example:
        /// null with marker "M" gives "HPGL M".
        /// </summary>
        private static string AddHpglMarker1016D(string? text, string marker)
        {
            string baseText = string.IsNullOrWhiteSpace(text) ? "HPGL" : text!.Trim();
            if (baseText.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                return baseText;
            return baseText + " " + marker;
        }

        /// <summary>
        /// Removes every case-insensitive occurrence of the marker, collapses each pair of spaces
        /// left behind to one, and trims. Example: "HPGL M X" with marker "M" becomes "HPGL  X",
        /// then "HPGL X". Blank input returns an empty string.
        /// </summary>
        private static string RemoveHpglMarker1016D(string? text, string marker)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            return text!
                .Replace(marker, string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("  ", " ")
                .Trim();
        }

        /// <summary>
        /// Walks consecutive contour points and treats the pair (i-1, i) as segment i-1. No edge
        /// from the last point back to the first is added, so a closed outline needs its last point
        /// to repeat the first. Enabled segments share one Path and disabled ones share a gray
        /// dashed Path. Arrows are drawn last so they sit on top.
        /// </summary>
        private void DrawPieceContourBatched(IsoPiece p, Brush stroke, double thickness, bool selected)
        {
            var geom = new StreamGeometry();
            StreamGeometry? disabledGeom = null;
            StreamGeometryContext? disabledCtx = null;
            int drawableCount = 0;
            int disabledCount = 0;
            // Index lists are copied into sets for constant-time lookups, and only when non-empty;
            // otherwise the ?? false below treats every segment as normal.
            HashSet<int>? disabled = p.DisabledSegmentIndexes.Count > 0 ? new HashSet<int>(p.DisabledSegmentIndexes) : null;
            HashSet<int>? reversed = p.ReversedSegmentIndexes.Count > 0 ? new HashSet<int>(p.ReversedSegmentIndexes) : null;
            // Arrow endpoints are collected only when arrows are enabled, so the later loop is
            // skipped otherwise.
            List<(Point A, Point B, bool Reversed)>? arrows = _settings.ShowCutDirectionArrows ? new List<(Point A, Point B, bool Reversed)>() : null;

            // The using block closes the main context before Freeze below; the disabled context is
            // closed separately in the finally.
            using (StreamGeometryContext ctx = geom.Open())
            {
                try
                {
                    int count = p.Contour.Count;
                    double offsetX = p.OffsetX;
                    double offsetY = p.OffsetY;
                    IsoPoint? firstPt = count > 0 ? p.Contour[0] : null;
                    bool havePrev = firstPt != null && IsValidPoint(firstPt);
                    // If point 0 is invalid, prev is a placeholder and havePrev stays false until
                    // a valid point arrives.
                    Point prev = havePrev ? WorldToScreen(new Point(firstPt!.X + offsetX, firstPt.Y + offsetY)) : default;
                    for (int i = 1; i < count; i++)
                    {
                        IsoPoint? curPt = p.Contour[i];
                        bool haveCur = curPt != null && IsValidPoint(curPt);
                        Point cur = haveCur
                            ? WorldToScreen(new Point(curPt!.X + offsetX, curPt.Y + offsetY))
                            : default;
                        // An invalid point removes both segments that touch it. Example: with
                        // point 1 invalid, iteration 1 skips segment 0. Iteration 2 only records
                        // point 2 as the new prev, and segment 2 is drawn at iteration 3.
                        if (!havePrev || !haveCur)
                        {
                            havePrev = haveCur;
                            prev = cur;
                            continue;
                        }

                        // Segment i-1 runs from point i-1 to point i, matching the indexes stored
                        // in DisabledSegmentIndexes and ReversedSegmentIndexes.
                        bool disabledSegment = disabled?.Contains(i - 1) ?? false;
                        bool reversedSegment = reversed?.Contains(i - 1) ?? false;
                        // Disabled segments are hidden unless ShowDisabledSegments is on, and they
                        // never get a direction arrow.
                        if (disabledSegment)
                        {
                            if (_settings.ShowDisabledSegments)
                            {
                                if (disabledCtx == null)
                                {
                                    disabledGeom = new StreamGeometry();
                                    disabledCtx = disabledGeom.Open();
                                }
                                disabledCtx.BeginFigure(prev, isFilled: false, isClosed: false);
                                disabledCtx.LineTo(cur, isStroked: true, isSmoothJoin: false);
                                disabledCount++;
                            }
                        }
                        else
                        {
                            ctx.BeginFigure(prev, isFilled: false, isClosed: false);
                            ctx.LineTo(cur, isStroked: true, isSmoothJoin: false);
                            drawableCount++;
                            // Reversal only flips the arrow's direction; the drawn line stays the
                            // same.
                            arrows?.Add((prev, cur, reversedSegment));
                        }
                        havePrev = true;
                        prev = cur;
                    }
                }
                finally
                {
                    disabledCtx?.Close();
                }
            }

            if (drawableCount > 0)
            {
                geom.Freeze();
                Path path = new()
                {
                    Data = geom,
                    Stroke = stroke,
                    StrokeThickness = thickness,
                    Fill = null,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(path);
            }

            // The 3.0 gray dashed path is added after the main path, so it overlays any coincident
            // contour.
            if (disabledCount > 0 && disabledGeom is not null)
            {
                disabledGeom.Freeze();
                Path disabledPath = new()
                {
                    Data = disabledGeom,
                    Stroke = Brushes.Gray,
                    StrokeThickness = 3.0,
                    StrokeDashArray = Dash4By4,
                    Fill = null,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                CutCanvas.Children.Add(disabledPath);
            }

            if (arrows is not null)
            {
                foreach (var arrow in arrows)
                {
                    if (arrow.Reversed)
                        DrawDirectionArrow(arrow.B, arrow.A, selected);
                    else
                        DrawDirectionArrow(arrow.A, arrow.B, selected);
                }
            }
        }

        /// <summary>
        /// Draws each label's text centered on its position, shifted by the piece offset. Labels
        /// that are null, have blank text or have an invalid position are skipped.
        /// </summary>
        private void DrawM31Labels(IsoPiece p, bool selected)
        {
            if (!_settings.ShowLabelsM31) return;
            if (p.Labels is null || p.Labels.Count == 0) return;

            int count = p.Labels.Count;
            for (int i = 0; i < count; i++)
            {
                IsoLabel lb = p.Labels[i];
                if (lb is null || string.IsNullOrWhiteSpace(lb.Text)) continue;
                if (!IsValidPoint(lb.Position)) continue;

                Point sp = WorldToScreen(new Point(lb.Position.X + p.OffsetX, lb.Position.Y + p.OffsetY));

                TextBlock tb = AcquireM31LabelVisual();
                tb.Text = lb.Text;
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size sz = tb.DesiredSize;
                Canvas.SetLeft(tb, sp.X - sz.Width / 2);
                Canvas.SetTop(tb, sp.Y - sz.Height / 2);
                CutCanvas.Children.Add(tb);
            }
        }

        /// <summary>
        /// Same pooling scheme as the name pool, but the gold color, font and background are set
        /// only at creation, because the caller sets just Text.
        /// </summary>
        private TextBlock AcquireM31LabelVisual()
        {
            if (_m31LabelVisualPoolIndex == _m31LabelVisualPool.Count)
            {
                _m31LabelVisualPool.Add(new TextBlock
                {
                    Foreground = Brushes.Gold,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Background = PieceLabelBackgroundBrush,
                    Padding = new Thickness(3, 1, 3, 1),
                    IsHitTestVisible = false
                });
            }

            return _m31LabelVisualPool[_m31LabelVisualPoolIndex++];
        }

        /// <summary>
        /// Repeats the caller's setting and flag checks, so direct calls still respect
        /// ShowButterflyIcon. The emoji is centered on the bounds center. A new TextBlock is
        /// created on every call rather than taken from a pool.
        /// </summary>
        private void DrawButterflyIcon(IsoPiece p, Rect bounds)
        {
            if (!_settings.ShowButterflyIcon || !p.IsButterflySplit) return;
            if (bounds.IsEmpty) return;

            double cx = bounds.Left + bounds.Width / 2;
            double cy = bounds.Top + bounds.Height / 2;
            Point spos = WorldToScreen(new Point(cx, cy));

            TextBlock tb = new()
            {
                Text = "🦋",
                FontSize = 22,
                Foreground = Brushes.DeepSkyBlue,
                Background = Brushes.Transparent,
                IsHitTestVisible = false
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size sz = tb.DesiredSize;
            Canvas.SetLeft(tb, spos.X - sz.Width / 2);
            Canvas.SetTop(tb, spos.Y - sz.Height / 2);
            CutCanvas.Children.Add(tb);
        }

        /// <summary>
        /// Mirrors DrawButterflyIcon with the lock glyph in gold. Its checks and centering are the
        /// same, and it is also not pooled.
        /// </summary>
        private void DrawLockedPieceIcon(IsoPiece p, Rect bounds)
        {
            if (!_settings.ShowLockedPieceIcon || !p.Locked) return;
            if (bounds.IsEmpty) return;

            double cx = bounds.Left + bounds.Width / 2;
            double cy = bounds.Top + bounds.Height / 2;
            Point spos = WorldToScreen(new Point(cx, cy));

            TextBlock tb = new()
            {
                Text = "🔒",
                FontSize = 22,
                Foreground = Brushes.Gold,
                Background = Brushes.Transparent,
                IsHitTestVisible = false
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size sz = tb.DesiredSize;
            Canvas.SetLeft(tb, spos.X - sz.Width / 2);
            Canvas.SetTop(tb, spos.Y - sz.Height / 2);
            CutCanvas.Children.Add(tb);
        }

        /// <summary>
        /// Draws a triangular head pointing from a toward b. The tip sits 55% along the segment,
        /// and the base is size pixels back along the direction, spread 0.55·size to each side.
        /// Example: a=(0,0), b=(100,0), unselected size 7 puts the tip at (55,0) and the base
        /// corners at (48, ±3.85).
        /// </summary>
        private void DrawDirectionArrow(Point a, Point b, bool selected)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Segments under 5 screen pixels get no arrow, which also keeps len away from zero
            // before the divisions below.
            if (len < 5) return;

            double ux = dx / len;
            double uy = dy / len;
            double mx = a.X + dx * 0.55;
            double my = a.Y + dy * 0.55;
            double size = selected ? 9 : 7;

            Point p1 = new(mx, my);
            Point p2 = new(mx - ux * size - uy * size * 0.55, my - uy * size + ux * size * 0.55);
            Point p3 = new(mx - ux * size + uy * size * 0.55, my - uy * size - ux * size * 0.55);

            Polygon arrow = new()
            {
                Fill = selected ? Brushes.Orange : Brushes.Gray,
                Points = new PointCollection { p1, p2, p3 }
            };

            // The polygon is built first and only added when arrows are enabled;
            // DrawPieceContourBatched already collects arrows only under the same setting.
            if (_settings.ShowCutDirectionArrows)
                CutCanvas.Children.Add(arrow);
        }
    }
}
