/*
 * Adds tools for HPGL internal lines. Buttons go into the Segments panel, and menu items into a
 * Segments menu if one exists. Each tool arms a one-shot click mode.
 * ApplyHpglInternalLineToolClick1016D then finds the HPGL internal segment nearest the click and
 * grows it into a connected line group. It compares that group with every other group in the
 * layout, by shape features and the eight symmetries of the unit square, and rewrites the marker
 * text in each matching segment's OriginalLine. The four mode flags are the shared state: a
 * handler sets one flag after CancelActiveModes, and the apply step reads the flags and then
 * clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets up the panel buttons at most once per window, guarded by a flag. The menu entries
        /// come from InstallHpglInternalLineToolsMenu1016D, which is separate and not called here.
        /// </summary>
        private void InstallHpglInternalLineToolsUi1016F()
        {
            if (_hpglInternalLineToolsUiInstalled1016H)
            {
                return;
            }

            // The flag is set before the install attempt. If the Segments panel is not found, a
            // later call returns early and does not try again.
            _hpglInternalLineToolsUiInstalled1016H = true;
            InstallHpglInternalLineToolsPanelButtons1016F();
        }

        private void InstallHpglInternalLineToolsMenu1016D()
        {
            try
            {
                // Tries an exact Italian header, then an exact English one, then any header
                // containing "Segment". Matching ignores case and the underscores that mark access
                // keys, so "_Segmenti" matches "Segmenti".
                MenuItem segments = FindMenuItemByHeader1016D(this, "Segmenti") ?? FindMenuItemByHeader1016D(this, "Segments") ?? FindMenuItemByHeaderContains1016F(this, "Segment");
                if (segments == null) { Log("PATCH 1016F HPGL strumenti linea: menu Segmenti non trovato, uso i pulsanti nel pannello Segmenti."); return; }
                // The Tag set by CreateHpglMenuItem1016D marks entries already added, so calling
                // this again does not add duplicates.
                if (segments.Items.OfType<MenuItem>().Any(i => string.Equals(i.Tag as string, "HPGL_TOOLS_1016D", StringComparison.Ordinal))) return;

                segments.Items.Add(new Separator());
                segments.Items.Add(CreateHpglMenuItem1016D("HPGL - Disabilita linea interna simile", HpglDisableSimilarInternalLineMode1016D_Click));
                segments.Items.Add(CreateHpglMenuItem1016D("HPGL - Marca linea come drittofilo", HpglMarkGrainlineMode1016D_Click));
                segments.Items.Add(CreateHpglMenuItem1016D("HPGL - Esporta in ISO linea simile", HpglExportIsoSimilarInternalLineMode1016E_Click));
                Log("PATCH 1016F HPGL strumenti linea: comandi aggiunti al menu Segmenti.");
            }
            catch { }
        }

        private void InstallHpglInternalLineToolsPanelButtons1016F()
        {
            try
            {
                // SegmentsExpander may still be null if the window tree is not built yet; the
                // method then exits without logging.
                if (SegmentsExpander == null) return;
                // Finds an earlier panel by its Tag, so the buttons are never added twice.
                if (FindElementByTag1016F(SegmentsExpander, "HPGL_TOOLS_PANEL_1016F") != null) return;

                // Uses the first Panel found depth-first from the expander content. If the content
                // is itself a Panel, that panel is the host.
                Panel host = FindFirstPanel1016F(SegmentsExpander.Content as DependencyObject);
                if (host == null) { Log("PATCH 1016F HPGL strumenti linea: pannello Segmenti non trovato, comandi disponibili solo dal menu se presente."); return; }

                StackPanel panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Tag = "HPGL_TOOLS_PANEL_1016F" };
                panel.Children.Add(new TextBlock { Text = "HPGL - linee interne", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
                panel.Children.Add(CreateHpglPanelButton1016F("Disabilita linea interna simile", HpglDisableSimilarInternalLineMode1016D_Click));
                panel.Children.Add(CreateHpglPanelButton1016F("Marca linea come drittofilo", HpglMarkGrainlineMode1016D_Click));
                panel.Children.Add(CreateHpglPanelButton1016F("Esporta in ISO linea simile", HpglExportIsoSimilarInternalLineMode1016E_Click));
                host.Children.Add(panel);
                Log("PATCH 1016F HPGL strumenti linea: pulsanti aggiunti al pannello Segmenti.");
            }
            catch { }
        }

        /// <summary>
        /// Builds a left-aligned button that carries a fixed Tag and wires Click to the given mode
        /// handler.
        /// </summary>
        private Button CreateHpglPanelButton1016F(string text, RoutedEventHandler handler)
        {
            Button b = new Button { Content = text, Margin = new Thickness(0, 3, 0, 0), Padding = new Thickness(6, 3, 6, 3), HorizontalContentAlignment = HorizontalAlignment.Left, Tag = "HPGL_TOOLS_BUTTON_1016F" };
            b.Click += handler;
            return b;
        }

        /// <summary>
        /// Searches depth-first, first through logical children and then through visual children,
        /// and returns the first element whose Tag equals the string, compared by ordinal. A
        /// subtree that is both a logical and a visual child can be visited twice. This only costs
        /// time; the result is the same.
        /// </summary>
        private FrameworkElement FindElementByTag1016F(DependencyObject root, string tag)
        {
            if (root == null) return null;
            FrameworkElement fe = root as FrameworkElement;
            if (fe != null && string.Equals(fe.Tag as string, tag, StringComparison.Ordinal)) return fe;
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject dobj = child as DependencyObject;
                if (dobj == null) continue;
                FrameworkElement found = FindElementByTag1016F(dobj, tag);
                if (found != null) return found;
            }
            int count = 0;
            // VisualTreeHelper throws for objects that are not Visual or Visual3D. The catch
            // treats those objects as having no visual children.
            try { count = VisualTreeHelper.GetChildrenCount(root); } catch { count = 0; }
            for (int i = 0; i < count; i++)
            {
                FrameworkElement found = FindElementByTag1016F(VisualTreeHelper.GetChild(root, i), tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Uses the same traversal order as FindElementByTag1016F, but stops at the first Panel of
        /// any kind, including the root itself.
        /// </summary>
        private Panel FindFirstPanel1016F(DependencyObject root)
        {
            if (root == null) return null;
            Panel p = root as Panel;
            if (p != null) return p;
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject dobj = child as DependencyObject;
                if (dobj == null) continue;
                Panel found = FindFirstPanel1016F(dobj);
                if (found != null) return found;
            }
            int count = 0;
            try { count = VisualTreeHelper.GetChildrenCount(root); } catch { count = 0; }
            for (int i = 0; i < count; i++)
            {
                Panel found = FindFirstPanel1016F(VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        private MenuItem CreateHpglMenuItem1016D(string header, RoutedEventHandler handler)
        {
            MenuItem item = new MenuItem { Header = header, Tag = "HPGL_TOOLS_1016D" };
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Searches the logical tree only. It checks each MenuItem's header, then its submenu, and
        /// also descends into non-menu containers. A header that is not a string is compared by its
        /// ToString text, so an element used as a header will not match.
        /// </summary>
        private MenuItem FindMenuItemByHeader1016D(DependencyObject root, string header)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                MenuItem mi = child as MenuItem;
                if (mi != null)
                {
                    string h = Convert.ToString(mi.Header, CultureInfo.InvariantCulture);
                    string clean = (h ?? string.Empty).Replace("_", String.Empty).Trim();
                    if (string.Equals(clean, header, StringComparison.OrdinalIgnoreCase)) return mi;
                    MenuItem nested = FindMenuItemByHeader1016D(mi, header);
                    if (nested != null) return nested;
                    continue;
                }
                DependencyObject dobj = child as DependencyObject;
                if (dobj != null)
                {
                    MenuItem found = FindMenuItemByHeader1016D(dobj, header);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Works like FindMenuItemByHeader1016D, but matches a substring and also searches the
        /// visual tree. This lets it reach menu items that are only present as visual children.
        /// </summary>
        private MenuItem FindMenuItemByHeaderContains1016F(DependencyObject root, string fragment)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                MenuItem mi = child as MenuItem;
                if (mi != null)
                {
                    string h = Convert.ToString(mi.Header, CultureInfo.InvariantCulture);
                    string clean = (h ?? string.Empty).Replace("_", String.Empty).Trim();
                    if (clean.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return mi;
                    MenuItem nested = FindMenuItemByHeaderContains1016F(mi, fragment);
                    if (nested != null) return nested;
                    continue;
                }
                DependencyObject dobj = child as DependencyObject;
                if (dobj != null)
                {
                    MenuItem found = FindMenuItemByHeaderContains1016F(dobj, fragment);
                    if (found != null) return found;
                }
            }
            int count = 0;
            try { count = VisualTreeHelper.GetChildrenCount(root); } catch { count = 0; }
            for (int i = 0; i < count; i++)
            {
                MenuItem found = FindMenuItemByHeaderContains1016F(VisualTreeHelper.GetChild(root, i), fragment);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Each mode handler first calls CancelActiveModes, so that only one tool flag is armed
        /// when the next click arrives.
        /// </summary>
        private void HpglDisableSimilarInternalLineMode1016D_Click(object sender, RoutedEventArgs e)
        {
            CancelActiveModes();
            _hpglSmartDisableInternalLineMode1016D = true;
            Log("PATCH 1016D: clicca una linea interna HPGL da disabilitare. Verranno cercate anche linee simili nel piazzato.");
        }

        private void HpglMarkGrainlineMode1016D_Click(object sender, RoutedEventArgs e)
        {
            CancelActiveModes();
            _hpglMarkGrainlineMode1016D = true;
            Log("PATCH 1016D: clicca una linea interna HPGL da marcare come drittofilo. Verranno cercate anche linee simili nel piazzato.");
        }

        private void HpglUnmarkGrainlineMode1016D_Click(object sender, RoutedEventArgs e)
        {
            CancelActiveModes();
            _hpglUnmarkGrainlineMode1016D = true;
            Log("PATCH 1016D: clicca una linea drittofilo HPGL da riportare a linea normale. Verranno cercate anche linee simili nel piazzato.");
        }

        private void HpglExportIsoSimilarInternalLineMode1016E_Click(object sender, RoutedEventArgs e)
        {
            CancelActiveModes();
            _hpglExportIsoSimilarInternalLineMode1016E = true;
            Log("PATCH 1016E: clicca una linea interna HPGL da esportare in ISO. Verranno marcate anche le linee simili nel piazzato.");
        }

        /// <summary>
        /// Handles the click made while a tool mode is armed. The steps are: find the nearest line,
        /// build its connected group, gather similar groups across all pieces, save undo, rewrite
        /// markers, then clear the modes and select the clicked piece.
        /// </summary>
        private void ApplyHpglInternalLineToolClick1016D(Point world)
        {
            // Without a document, the armed mode is dropped so it does not linger for a later
            // click.
            if (_doc == null) { CancelActiveModes(); return; }

            // Disabled lines can only be hit in unmark mode. In the other modes, only visible HPGL
            // internal lines are candidates.
            HpglInternalLineHit1016D hit = FindNearestHpglInternalLine1016D(world, _hpglUnmarkGrainlineMode1016D);
            if (hit == null) { Log("PATCH 1016D: nessuna linea interna HPGL vicina al click."); return; }

            HpglLineGroupFeature1016D seed = BuildHpglInternalLineGroup1016D(hit.Piece, hit.SegmentIndex);
            // The group comes back empty if the hit index is out of range, the segment is not an
            // HPGL internal line, or an endpoint is invalid.
            if (seed.SegmentIndexes.Count == 0) { Log("PATCH 1016D: linea interna HPGL non raggruppabile."); return; }

            // The seed's own group normally appears among the results, because identical features
            // pass every similarity test. The fallback keeps at least the seed group when none is
            // found.
            List<HpglLineGroupFeature1016D> groups = FindSimilarHpglInternalLineGroups1016D(seed);
            if (groups.Count == 0) groups.Add(seed);

            // Undo is saved once, before any segment text changes, so a whole multi-piece edit
            // reverts in one step.
            SaveUndoState();
            int pieces = groups.Select(g => g.Piece).Distinct().Count();
            int changedSegments = 0;

            foreach (HpglLineGroupFeature1016D group in groups)
            {
                // Indexes are filtered through Distinct and range-checked again before a segment
                // is accessed.
                foreach (int index in group.SegmentIndexes.Distinct())
                {
                    if (index < 0 || index >= group.Piece.Segments.Count) continue;
                    IsoSegment s = group.Piece.Segments[index];
                    // Segments that are no longer HPGL internal lines are skipped and not counted.
                    if (!IsHpglImportedInternalLine1016D(s)) continue;

                    // The branches are checked in a fixed order: disable, mark grainline, unmark,
                    // export ISO. Only the first armed flag takes effect.
                    if (_hpglSmartDisableInternalLineMode1016D)
                    {
                        // Disabling only adds its marker. Any grainline or export marker stays in
                        // place.
                        s.OriginalLine = AddHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_DISABLED_1016D");
                    }
                    else if (_hpglMarkGrainlineMode1016D)
                    {
                        // A grainline line loses the disabled and export markers, so it ends up
                        // with the grainline role only.
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_DISABLED_1016D");
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_EXPORT_ISO_1016E");
                        s.OriginalLine = AddHpglMarker1016D(s.OriginalLine, "HPGL_GRAINLINE");
                    }
                    else if (_hpglUnmarkGrainlineMode1016D)
                    {
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_DISABLED_1016D");
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_GRAINLINE");
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_EXPORT_ISO_1016E");
                        // After the markers are removed, "HPGL" is added back if no form of it is
                        // left in the text. For example, an empty remainder becomes "HPGL" after
                        // Trim.
                        if (s.OriginalLine.IndexOf("HPGL", StringComparison.OrdinalIgnoreCase) < 0)
                            s.OriginalLine = ("HPGL " + s.OriginalLine).Trim();
                    }
                    else if (_hpglExportIsoSimilarInternalLineMode1016E)
                    {
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_DISABLED_1016D");
                        s.OriginalLine = RemoveHpglMarker1016D(s.OriginalLine, "HPGL_GRAINLINE");
                        s.OriginalLine = AddHpglMarker1016D(s.OriginalLine, "HPGL_INTERNAL_EXPORT_ISO_1016E");
                    }
                    changedSegments++;
                }
            }

            // The log text is chosen from the flags before they are cleared below.
            string action;
            if (_hpglSmartDisableInternalLineMode1016D) action = "disabilitate/nascoste";
            else if (_hpglMarkGrainlineMode1016D) action = "marcate come drittofilo";
            else if (_hpglExportIsoSimilarInternalLineMode1016E) action = "marcate per export ISO";
            else action = "marcate come linee normali";
            Log($"PATCH 1016H HPGL INTERNAL LINE TOOL: linee {action}, gruppi={groups.Count}, pezzi={pieces}, segmenti={changedSegments}, modo=linea-intera-topologica+simili-rotazioni.");

            // All four flags are cleared so that a tool acts on exactly one click.
            _hpglSmartDisableInternalLineMode1016D = false;
            _hpglMarkGrainlineMode1016D = false;
            _hpglUnmarkGrainlineMode1016D = false;
            _hpglExportIsoSimilarInternalLineMode1016E = false;
            // The piece that was clicked becomes the selection in the view and in the list, even
            // when the similar lines changed other pieces.
            _selectedPiece = hit.Piece;
            _selectedEntity = hit.Piece;
            PiecesList.SelectedItem = hit.Piece;
            UpdateSelectionText();
            Redraw();
        }

        /// <summary>
        /// Returns the HPGL internal segment closest to a world point. Piece offsets are added
        /// because segment points are stored relative to the piece. A later segment replaces the
        /// best one only if it is strictly closer.
        /// </summary>
        private HpglInternalLineHit1016D FindNearestHpglInternalLine1016D(Point world, bool includeDisabled)
        {
            if (_doc == null) return null;
            double scale = Math.Max(0.0001, Math.Abs(_scale));
            // Sets a pick radius of about 9 screen pixels in world units, clamped to the range 1
            // to 18. With _scale 2 the radius is 4.5; with _scale 0.25 it would be 36 and is
            // capped at 18; with _scale 20 it would be 0.45 and is raised to 1.
            double maxDist = Math.Clamp(9.0 / scale, 1.0, 18.0);
            HpglInternalLineHit1016D best = null;
            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (piece == null || piece.Segments == null) continue;
                for (int i = 0; i < piece.Segments.Count; i++)
                {
                    IsoSegment s = piece.Segments[i];
                    if (!IsHpglImportedInternalLine1016D(s)) continue;
                    bool disabled = IsHpglDisabledInternalLine1016D(s);
                    if (!includeDisabled && disabled) continue;
                    if (!IsValidPoint(s.A) || !IsValidPoint(s.B)) continue;
                    Point a = new Point(s.A.X + piece.OffsetX, s.A.Y + piece.OffsetY);
                    Point b = new Point(s.B.X + piece.OffsetX, s.B.Y + piece.OffsetY);
                    double d = DistancePointToSegment(world, a, b);
                    if (d > maxDist) continue;
                    if (best == null || d < best.Distance) best = new HpglInternalLineHit1016D { Piece = piece, Segment = s, SegmentIndex = i, Distance = d };
                }
            }
            return best;
        }

        /// <summary>
        /// Grows the seed into one connected line group inside a single piece, using a
        /// breadth-first search. A segment joins the group if it is an HPGL internal line with
        /// valid points, has the same disabled state as the seed, and shares an endpoint within
        /// tolerance with a segment already in the group. Each dequeued segment scans the whole
        /// piece, so the cost grows with the square of the segment count.
        /// </summary>
        private HpglLineGroupFeature1016D BuildHpglInternalLineGroup1016D(IsoPiece piece, int seedIndex)
        {
            HpglLineGroupFeature1016D result = new HpglLineGroupFeature1016D { Piece = piece };
            if (piece == null || seedIndex < 0 || seedIndex >= piece.Segments.Count) return result;
            IsoSegment seed = piece.Segments[seedIndex];
            if (!IsHpglImportedInternalLine1016D(seed) || !IsValidPoint(seed.A) || !IsValidPoint(seed.B)) return result;

            bool disabled = IsHpglDisabledInternalLine1016D(seed);
            double tol = ComputeHpglInternalLineConnectTolerance1016G(piece);
            HashSet<int> group = new HashSet<int> { seedIndex };
            Queue<int> q = new Queue<int>();
            q.Enqueue(seedIndex);

            while (q.Count > 0)
            {
                int currentIndex = q.Dequeue();
                IsoSegment current = piece.Segments[currentIndex];
                for (int i = 0; i < piece.Segments.Count; i++)
                {
                    if (group.Contains(i)) continue;
                    IsoSegment s = piece.Segments[i];
                    if (!IsHpglImportedInternalLine1016D(s)) continue;
                    // Matching the seed's disabled state keeps hidden and visible lines in
                    // separate groups, even where they touch.
                    if (IsHpglDisabledInternalLine1016D(s) != disabled) continue;
                    if (!IsValidPoint(s.A) || !IsValidPoint(s.B)) continue;
                    if (!AreHpglSegmentsConnected1016G(current, s, tol)) continue;
                    group.Add(i);
                    q.Enqueue(i);
                }
            }

            if (group.Count == 0) return result;
            // Indexes are passed in ascending order so that the feature list is stable.
            return BuildHpglLineGroupFeatureFromIndexes1016G(piece, group.OrderBy(i => i));
        }

        /// <summary>
        /// Computes the features used for similarity. These are the local bounding box, the total
        /// length, the angle of the longest segment, the box size, the piece size, the segment
        /// count, and whether the group is closed. The result has no indexes if no segment is
        /// usable.
        /// </summary>
        private HpglLineGroupFeature1016D BuildHpglLineGroupFeatureFromIndexes1016G(IsoPiece piece, IEnumerable<int> indexesEnumerable)
        {
            List<int> indexes = indexesEnumerable.Distinct().OrderBy(i => i).ToList();
            HpglLineGroupFeature1016D result = new HpglLineGroupFeature1016D { Piece = piece };
            if (piece == null || indexes.Count == 0) return result;

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            double length = 0;
            // Starting at -1 means the first segment sets the angle even if its length is zero.
            double bestLength = -1;
            double bestAngle = 0;

            foreach (int index in indexes)
            {
                if (index < 0 || index >= piece.Segments.Count) continue;
                IsoSegment s = piece.Segments[index];
                if (!IsValidPoint(s.A) || !IsValidPoint(s.B)) continue;
                minX = Math.Min(minX, Math.Min(s.A.X, s.B.X));
                minY = Math.Min(minY, Math.Min(s.A.Y, s.B.Y));
                maxX = Math.Max(maxX, Math.Max(s.A.X, s.B.X));
                maxY = Math.Max(maxY, Math.Max(s.A.Y, s.B.Y));
                double len = Dist(new Point(s.A.X, s.A.Y), new Point(s.B.X, s.B.Y));
                length += len;
                if (len > bestLength)
                {
                    bestLength = len;
                    bestAngle = AngleDeg1016D(new Point(s.A.X, s.A.Y), new Point(s.B.X, s.B.Y));
                }
            }

            // If no segment had valid points, the box stays infinite and an empty feature is
            // returned.
            if (double.IsNaN(minX) || double.IsInfinity(minX) || double.IsNaN(minY) || double.IsInfinity(minY)
                || double.IsNaN(maxX) || double.IsInfinity(maxX) || double.IsNaN(maxY) || double.IsInfinity(maxY)) return result;

            Rect bounds = piece.Bounds;
            // Gives the group's box centre as a fraction of the piece bounds, using the piece
            // offset to move into the bounds' frame. For example, a local centre X of 50 with
            // OffsetX 100, bounds Left 100 and Width 200 gives (150 - 100) / 200 = 0.25. A bounds
            // dimension of almost zero gives 0.5.
            double relCenterX = bounds.Width > 0.0001 ? (((minX + maxX) * 0.5) + piece.OffsetX - bounds.Left) / bounds.Width : 0.5;
            double relCenterY = bounds.Height > 0.0001 ? (((minY + maxY) * 0.5) + piece.OffsetY - bounds.Top) / bounds.Height : 0.5;

            return new HpglLineGroupFeature1016D
            {
                Piece = piece,
                SegmentIndexes = indexes,
                AngleDeg = bestAngle,
                LengthMm = length,
                RelativeCenter = new Point(relCenterX, relCenterY),
                PieceSize = new Size(Math.Max(0, bounds.Width), Math.Max(0, bounds.Height)),
                GroupSize = new Size(Math.Max(0, maxX - minX), Math.Max(0, maxY - minY)),
                SegmentCount = indexes.Count,
                IsClosed = IsHpglLineGroupClosed1016G(piece, indexes)
            };
        }

        /// <summary>
        /// Tries every segment of every piece as a possible group start. Segment keys made of the
        /// piece name and index mark segments already placed in a group, so each connected group is
        /// built and compared only once.
        /// </summary>
        private List<HpglLineGroupFeature1016D> FindSimilarHpglInternalLineGroups1016D(HpglLineGroupFeature1016D seed)
        {
            List<HpglLineGroupFeature1016D> result = new List<HpglLineGroupFeature1016D>();
            if (_doc == null || seed.SegmentIndexes.Count == 0) return result;

            HashSet<string> usedSeedSegments = new HashSet<string>(StringComparer.Ordinal);
            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (piece == null || piece.Segments == null) continue;
                for (int i = 0; i < piece.Segments.Count; i++)
                {
                    string key = piece.Name + "#" + i.ToString(CultureInfo.InvariantCulture);
                    if (usedSeedSegments.Contains(key)) continue;
                    HpglLineGroupFeature1016D g = BuildHpglInternalLineGroup1016D(piece, i);
                    // A segment that cannot start a group adds no keys, so it is simply skipped.
                    if (g.SegmentIndexes.Count == 0) continue;
                    foreach (int idx in g.SegmentIndexes) usedSeedSegments.Add(piece.Name + "#" + idx.ToString(CultureInfo.InvariantCulture));
                    if (IsSimilarHpglLineGroup1016D(seed, g)) result.Add(g);
                }
            }
            return result;
        }

        /// <summary>
        /// Applies a series of rejection tests in order. The tests cover closedness, segment count,
        /// total length, angle for open groups, piece size, group box size, and relative centre.
        /// The groups count as similar only if every test passes.
        /// </summary>
        private bool IsSimilarHpglLineGroup1016D(HpglLineGroupFeature1016D a, HpglLineGroupFeature1016D b)
        {
            if (a == null || b == null || a.SegmentIndexes.Count == 0 || b.SegmentIndexes.Count == 0) return false;
            if (a.IsClosed != b.IsClosed) return false;

            int maxCount = Math.Max(a.SegmentCount, b.SegmentCount);
            int diffCount = Math.Abs(a.SegmentCount - b.SegmentCount);
            // Groups of at most 3 segments may differ by one segment. Larger groups may differ by
            // max(2, round(35% of the larger count)); for example, with 8 segments the allowance
            // is 3.
            if (maxCount <= 3)
            {
                if (diffCount > 1) return false;
            }
            else
            {
                if (diffCount > Math.Max(2, (int)Math.Round(maxCount * 0.35))) return false;
            }

            double la = Math.Max(0.001, a.LengthMm);
            double lb = Math.Max(0.001, b.LengthMm);
            // Total lengths must be within a ratio of 0.68. For example, 100 and 70 give 0.70 and
            // pass, while 100 and 60 fail.
            if (Math.Min(la, lb) / Math.Max(la, lb) < 0.68) return false;

            // Se una è chiusa e l'altra no, non può essere davvero la stessa figura.
            // Per le aperte accetta la stessa orientazione o orientazione ruotata di 90°.
            if (!a.IsClosed)
            {
                double angleDelta = AngleDeltaModulo90Deg1016H(a.AngleDeg, b.AngleDeg);
                if (angleDelta > 22.0) return false;
            }

            double pa = Math.Max(1.0, Math.Max(a.PieceSize.Width, a.PieceSize.Height));
            double pb = Math.Max(1.0, Math.Max(b.PieceSize.Width, b.PieceSize.Height));
            double pieceDim = Math.Min(pa, pb) / Math.Max(pa, pb);
            // The largest dimensions of the two pieces must be within a ratio of 0.45. This keeps
            // a small piece from matching a much larger one.
            if (pieceDim < 0.45) return false;

            // The 0.001 floor prevents division by zero for perfectly straight lines, whose box
            // has no thickness.
            double groupMaxA = Math.Max(0.001, Math.Max(a.GroupSize.Width, a.GroupSize.Height));
            double groupMaxB = Math.Max(0.001, Math.Max(b.GroupSize.Width, b.GroupSize.Height));
            double groupMinA = Math.Max(0.001, Math.Min(a.GroupSize.Width, a.GroupSize.Height));
            double groupMinB = Math.Max(0.001, Math.Min(b.GroupSize.Width, b.GroupSize.Height));
            double groupMaxDim = Math.Min(groupMaxA, groupMaxB) / Math.Max(groupMaxA, groupMaxB);
            double groupMinDim = Math.Min(groupMinA, groupMinB) / Math.Max(groupMinA, groupMinB);
            if (groupMaxDim < 0.65) return false;
            // Per i tagli dritti orizzontali: non confondere una linea corta con una lunga,
            // anche se la lunghezza totale e il centro relativo sembrano compatibili.
            if (Math.Max(groupMinA, groupMinB) > 3.0 && groupMinDim < 0.42) return false;

            // The centre tolerance is 0.28 when the pieces are close in size (ratio above 0.85),
            // and the tighter 0.22 otherwise.
            double tol = pieceDim > 0.85 ? 0.28 : 0.22;
            if (!AreRelativeCentersSimilarWithSymmetry1016H(a.RelativeCenter, b.RelativeCenter, tol)) return false;

            return true;
        }

        /// <summary>
        /// Folds an angle difference onto the nearest multiple of 90°, giving a value from 0 to 45.
        /// For example, 30° and 150° differ by 120, and the result is min(120, 30, 60) = 30.
        /// </summary>
        private static double AngleDeltaModulo90Deg1016H(double a, double b)
        {
            double d = AngleDeltaDeg1016D(a, b);
            return Math.Min(Math.Min(d, Math.Abs(90.0 - d)), Math.Abs(180.0 - d));
        }

        /// <summary>
        /// Compares a's centre against all eight mirror and rotation images of b's centre, so
        /// mirrored or turned pieces still match. For example, a = (0.2, 0.3) matches b = (0.8,
        /// 0.3) through the 1 - x image.
        /// </summary>
        private static bool AreRelativeCentersSimilarWithSymmetry1016H(Point a, Point b, double tol)
        {
            foreach (Point q in EnumerateUnitSquareSymmetries1016H(b))
            {
                if (Math.Abs(a.X - q.X) <= tol && Math.Abs(a.Y - q.Y) <= tol) return true;
            }
            return false;
        }

        private static IEnumerable<Point> EnumerateUnitSquareSymmetries1016H(Point p)
        {
            // Clamping keeps a centre that falls slightly outside the piece bounds inside the unit
            // square before it is mirrored.
            double x = Math.Clamp(p.X, 0, 1);
            double y = Math.Clamp(p.Y, 0, 1);
            yield return new Point(x, y);
            yield return new Point(1 - x, y);
            yield return new Point(x, 1 - y);
            yield return new Point(1 - x, 1 - y);
            yield return new Point(y, x);
            yield return new Point(1 - y, x);
            yield return new Point(y, 1 - x);
            yield return new Point(1 - y, 1 - x);
        }

        /* PATCH 1016G: gruppi aperti + similitudine normalizzata + hook pulsanti Segmenti */
        private double ComputeHpglInternalLineConnectTolerance1016G(IsoPiece piece)
        {
            // The tolerance is 0.6% of the piece's bounds diagonal, clamped to the range 1.25 to
            // 6. For example, a 500 x 300 piece has a diagonal of about 583, giving a tolerance of
            // about 3.5. Empty bounds give 1.25.
            double diag = 0;
            if (piece != null)
            {
                Rect b = piece.Bounds;
                if (!b.IsEmpty) diag = Math.Sqrt(b.Width * b.Width + b.Height * b.Height);
            }
            return Math.Max(1.25, Math.Min(6.0, diag * 0.006));
        }

        /// <summary>
        /// Only endpoints are compared. A segment whose end touches another segment partway along
        /// its length does not count as connected.
        /// </summary>
        private static bool AreHpglSegmentsConnected1016G(IsoSegment a, IsoSegment b, double tol)
        {
            if (a == null || b == null) return false;
            Point a1 = new Point(a.A.X, a.A.Y);
            Point a2 = new Point(a.B.X, a.B.Y);
            Point b1 = new Point(b.A.X, b.A.Y);
            Point b2 = new Point(b.B.X, b.B.Y);
            return Dist(a1, b1) <= tol || Dist(a1, b2) <= tol || Dist(a2, b1) <= tol || Dist(a2, b2) <= tol;
        }

        /// <summary>
        /// A group counts as closed when each endpoint has at least one other endpoint within
        /// tolerance. A triangle of three segments is therefore closed, while an open polyline has
        /// two loose ends. Both ends of a single segment shorter than the tolerance count as
        /// touching each other.
        /// </summary>
        private bool IsHpglLineGroupClosed1016G(IsoPiece piece, List<int> indexes)
        {
            if (piece == null || indexes == null || indexes.Count < 2) return false;
            double tol = ComputeHpglInternalLineConnectTolerance1016G(piece);
            List<Point> endpoints = new List<Point>();
            foreach (int index in indexes)
            {
                if (index < 0 || index >= piece.Segments.Count) continue;
                IsoSegment s = piece.Segments[index];
                if (!IsValidPoint(s.A) || !IsValidPoint(s.B)) continue;
                endpoints.Add(new Point(s.A.X, s.A.Y));
                endpoints.Add(new Point(s.B.X, s.B.Y));
            }
            if (endpoints.Count < 4) return false;
            int danglingCount = 0;
            for (int i = 0; i < endpoints.Count; i++)
            {
                int sameCount = 0;
                for (int j = 0; j < endpoints.Count; j++)
                {
                    if (i == j) continue;
                    if (Dist(endpoints[i], endpoints[j]) <= tol) sameCount++;
                }
                if (sameCount == 0) danglingCount++;
            }
            return danglingCount == 0;
        }

        /// <summary>
        /// Returns the direction from a to b in degrees, normalised to the range 0 up to but not
        /// including 360.
        /// </summary>
        private static double AngleDeg1016D(Point a, Point b)
        {
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
            if (ang < 0) ang += 360;
            return ang;
        }

        /// <summary>
        /// Gives the smallest difference between two directions, from 0 to 180. For example, 350°
        /// and 10° give 20.
        /// </summary>
        private static double AngleDeltaDeg1016D(double a, double b)
        {
            double d = Math.Abs(a - b) % 360.0;
            return d > 180.0 ? 360.0 - d : d;
        }

        /// <summary>
        /// Projects the vector from origin to p onto (ux, uy). With a unit vector, this is the
        /// signed distance along that direction.
        /// </summary>
        private static double Dot1016D(Point p, Point origin, double ux, double uy)
        {
            return ((p.X - origin.X) * ux) + ((p.Y - origin.Y) * uy);
        }
    }
}
