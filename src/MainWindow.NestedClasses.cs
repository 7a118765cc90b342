/*
 * Holds shared drawing resources and helper types for a window that places pieces on a sheet. It
 * builds frozen brushes and dash arrays, formats numbers in invariant culture, and marks
 * collisions through a struct passed by reference. It also has two spatial hash grids that find
 * nearby segments or pieces, data holders for nesting, sliding, debug and validation results, and
 * disposable scopes that roll back depth counters on the owning window. Each grid stores an item
 * in every cell its bounding box touches. Its queries widen the box by a margin and return each
 * item at most once.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Resources;
using System.Windows.Media;
using PriveVia.Models;

using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using System.Security.Cryptography;
using System.Xml.Linq;
using System.Windows.Automation.Peers;
using Microsoft.Win32;
using System.Globalization;
using System.Reflection.Metadata;
using Media3D = System.Windows.Media.Media3D;
using MediaColor = System.Windows.Media.Color;
using System.Collections;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each brush is frozen at type load, so these shared static instances cannot be changed
        /// and can be used from any thread. An alpha of 22 out of 255 gives a gold fill of about 9%
        /// opacity, and 40 gives about 16%.
        /// </summary>
        private static readonly SolidColorBrush PlacementDefaultFillBrush = CreateFrozenRenderingBrush(Color.FromArgb(22, 255, 215, 0));
        private static readonly SolidColorBrush ZoomWindowFillBrush = CreateFrozenRenderingBrush(Color.FromArgb(40, 255, 215, 0));
        private static readonly SolidColorBrush RulerLineBrush = CreateFrozenRenderingBrush(Color.FromRgb(120, 130, 140));
        private static readonly SolidColorBrush PieceLabelBackgroundBrush = CreateFrozenRenderingBrush(Color.FromArgb(120, 20, 20, 20));
        private static readonly SolidColorBrush HpglReferenceStrokeBrush = CreateFrozenRenderingBrush(Color.FromRgb(145, 155, 170));
        private static readonly SolidColorBrush HpglStitchStrokeBrush = CreateFrozenRenderingBrush(Color.FromRgb(205, 210, 220));
        private static readonly SolidColorBrush HpglGrainlineStrokeBrush = CreateFrozenRenderingBrush(Color.FromRgb(0, 210, 200));
        private static readonly SolidColorBrush HpglExportIsoStrokeBrush = CreateFrozenRenderingBrush(Color.FromRgb(0, 255, 120));
        /// <summary>
        /// WPF scales StrokeDashArray entries by the stroke thickness, so Dash4By4 draws four
        /// thicknesses of line followed by a gap of four thicknesses.
        /// </summary>
        private static readonly DoubleCollection Dash4By4 = CreateFrozenDashArray(4, 4);
        private static readonly DoubleCollection Dash5By3 = CreateFrozenDashArray(5, 3);
        private static readonly DoubleCollection Dash6By4 = CreateFrozenDashArray(6, 4);
        private static readonly DoubleCollection Dash8By5 = CreateFrozenDashArray(8, 5);

        /// <summary>
        /// Once frozen, setting Color or any other property on the brush throws
        /// InvalidOperationException. Callers that need a different colour must create a new brush.
        /// </summary>
        private static SolidColorBrush CreateFrozenRenderingBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Freezing also locks the collection, so adding or removing a dash entry later throws
        /// instead of changing every stroke that shares it.
        /// </summary>
        private static DoubleCollection CreateFrozenDashArray(double dash, double gap)
        {
            var dashes = new DoubleCollection { dash, gap };
            dashes.Freeze();
            return dashes;
        }

        /// <summary>
        /// The format keeps at most three decimals, drops trailing zeros and always uses a dot:
        /// 12.34567 gives "12.346", 5.0 gives "5" and 0.0004 gives "0".
        /// </summary>
        internal static string FormatInvariantNumber(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private bool IsPieceSelected(IsoPiece piece)
        {
            return _selectedPieces.Contains(piece);
        }
        // Stato condiviso per riferimento dai due passi sotto: pezzi marcati e pezzi per nome.
        private struct CollisionMarkState
        {
            /// <summary>
            /// Counts only pieces that go from no collision to collision during this pass, so a
            /// piece that was already flagged adds nothing. Because the struct is passed by ref,
            /// increments survive across calls. A copy would lose them.
            /// </summary>
            public int markedHard;
            public Dictionary<string, IsoPiece> byName;
        }

        /// <summary>
        /// A null piece is ignored. The counter rises only on the first marking, so calling this
        /// twice on the same piece counts it once, and HasCollision is set to true either way.
        /// </summary>
        private static void MarkHardCollision(IsoPiece piece, ref CollisionMarkState state)
        {
            if (piece == null)
            {
                return;
            }
            if (!piece.HasCollision)
            {
                state.markedHard += 1;
            }
            piece.HasCollision = true;
        }
        /// <summary>
        /// A null, empty or whitespace name returns false without reading the dictionary. Otherwise
        /// the lookup uses the trimmed name, so " A1 " finds the key "A1". A key that maps to null
        /// still returns false. The state is not changed here.
        /// </summary>
        private static bool TryFindPieceByName(string name, out IsoPiece? piece, ref CollisionMarkState state)
        {
            piece = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            return state.byName.TryGetValue(name.Trim(), out piece) && piece != null;
        }

        /// <summary>
        /// Keeps the segment's position in the source list alongside it, so queries can drop
        /// duplicates by index even when two segments have equal coordinates.
        /// </summary>
        private readonly struct SegmentGridItem
        {
            public SegmentGridItem(int index, Segment2D segment)
            {
                Index = index;
                Segment = segment;
            }

            public int Index { get; }
            public Segment2D Segment { get; }
        }

        private sealed class SegmentSpatialHashGrid
        {
            private readonly double _cellSize;
            private readonly Dictionary<(int X, int Y), List<SegmentGridItem>> _cells = new Dictionary<(int X, int Y), List<SegmentGridItem>>();

            public SegmentSpatialHashGrid(IReadOnlyList<Segment2D> segments, double cellSizeMm)
            {
                // A cellSizeMm below DuplicatePieceOffsetMm, including zero or a negative value,
                // is raised to that constant before it is used as the divisor in ToCell.
                _cellSize = Math.Max(DuplicatePieceOffsetMm, cellSizeMm);
                // With a null list the grid stays empty and every Query yields nothing.
                if (segments == null)
                {
                    return;
                }

                for (int i = 0; i < segments.Count; i++)
                {
                    Insert(i, segments[i]);
                }
            }

            /// <summary>
            /// A segment goes into every cell its axis-aligned bounding box covers, with no margin.
            /// With 10 mm cells, the segment (5,5)-(25,15) covers x cells 0..2 and y cells 0..1,
            /// which is six buckets. A diagonal therefore also sits in cells it never crosses.
            /// </summary>
            private void Insert(int index, Segment2D segment)
            {
                foreach (var cell in CellsForSegment(segment, 0.0))
                {
                    if (!_cells.TryGetValue(cell, out var bucket))
                    {
                        bucket = new List<SegmentGridItem>();
                        _cells[cell] = bucket;
                    }
                    bucket.Add(new SegmentGridItem(index, segment));
                }
            }

            /// <summary>
            /// The margin is at least 0.05 even when extraMm is zero or negative. A segment stored
            /// in several cells is yielded once thanks to the index set. Results are bounding-box
            /// neighbours only, with no distance check, and the iterator does its work lazily on
            /// enumeration.
            /// </summary>
            public IEnumerable<SegmentGridItem> Query(Segment2D segment, double extraMm)
            {
                var found = new HashSet<int>();
                double extra = Math.Max(0.05, extraMm);
                foreach (var cell in CellsForSegment(segment, extra))
                {
                    if (_cells.TryGetValue(cell, out var bucket))
                    {
                        foreach (var item in bucket)
                        {
                            if (found.Add(item.Index))
                            {
                                yield return item;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The box is widened by extra on every side before it is turned into cell indexes. The
            /// loops include both end cells, so a box that ends exactly on a cell border also
            /// reaches the next cell.
            /// </summary>
            private IEnumerable<(int X, int Y)> CellsForSegment(Segment2D segment, double extra)
            {
                double minX = Math.Min(segment.A.X, segment.B.X) - extra;
                double maxX = Math.Max(segment.A.X, segment.B.X) + extra;
                double minY = Math.Min(segment.A.Y, segment.B.Y) - extra;
                double maxY = Math.Max(segment.A.Y, segment.B.Y) + extra;

                int x0 = ToCell(minX);
                int x1 = ToCell(maxX);
                int y0 = ToCell(minY);
                int y1 = ToCell(maxY);
                for (int x = x0; x <= x1; x++)
                {
                    for (int y = y0; y <= y1; y++)
                    {
                        yield return (x, y);
                    }
                }
            }

            private int ToCell(double value)
            {
                // Floor rather than truncation keeps negative coordinates in the right cell: with
                // 10 mm cells, -0.5 maps to cell -1, not 0.
                return (int)Math.Floor(value / _cellSize);
            }
        }
        private sealed class CollisionSpatialGrid
        {
            private readonly double _cellSize;
            private readonly Dictionary<(int X, int Y), List<IsoPiece>> _cells = new Dictionary<(int X, int Y), List<IsoPiece>>();

            public CollisionSpatialGrid(double bufferMm)
            {
                // The cell size is 120 plus the buffer, and a negative buffer counts as zero: a
                // buffer of 10 gives 130 mm cells, and -5 gives 120.
                _cellSize = Math.Max(80.0, 120.0 + Math.Max(0.0, bufferMm));
            }

            public void Insert(IsoPiece? piece, Rect bounds)
            {
                // A null piece or Rect.Empty is skipped. Rect.Empty has infinite bounds that would
                // break the cell range.
                if (piece == null || bounds.IsEmpty)
                {
                    return;
                }

                foreach (var cell in CellsFor(bounds, 0.0))
                {
                    if (!_cells.TryGetValue(cell, out var bucket))
                    {
                        bucket = new List<IsoPiece>();
                        _cells[cell] = bucket;
                    }
                    bucket.Add(piece);
                }
            }

            /// <summary>
            /// An empty query rectangle yields nothing. Otherwise the rectangle is widened by
            /// extraMm + 3, never less than 3: extraMm 5 gives 8, and -10 gives 3. Each piece is
            /// yielded once even if it sits in many cells.
            /// </summary>
            public IEnumerable<IsoPiece> Query(Rect bounds, double extraMm)
            {
                if (bounds.IsEmpty)
                {
                    yield break;
                }

                var found = new HashSet<IsoPiece>();
                double extra = Math.Max(3.0, extraMm + 3.0);
                foreach (var cell in CellsFor(bounds, extra))
                {
                    if (_cells.TryGetValue(cell, out var bucket))
                    {
                        foreach (var piece in bucket)
                        {
                            if (found.Add(piece))
                            {
                                yield return piece;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// In WPF a Rect always has Left at most Right and Top at most Bottom, so x0 never
            /// exceeds x1 and y0 never exceeds y1 for a non-empty rectangle.
            /// </summary>
            private IEnumerable<(int X, int Y)> CellsFor(Rect bounds, double extra)
            {
                if (bounds.IsEmpty)
                {
                    yield break;
                }

                double left = bounds.Left - extra;
                double top = bounds.Top - extra;
                double right = bounds.Right + extra;
                double bottom = bounds.Bottom + extra;
                int x0 = ToCell(left);
                int x1 = ToCell(right);
                int y0 = ToCell(top);
                int y1 = ToCell(bottom);
                for (int x = x0; x <= x1; x++)
                {
                    for (int y = y0; y <= y1; y++)
                    {
                        yield return (x, y);
                    }
                }
            }

            private int ToCell(double value)
            {
                return (int)Math.Floor(value / _cellSize);
            }
        }

        /// <summary>
        /// Pairs a piece with the rectangle used for it during a keyboard slide. Piece may be null.
        /// </summary>
        private sealed class KeyboardSlideCandidate
        {
            public IsoPiece? Piece { get; init; }
            public Rect Bounds { get; init; }
        }

        /// <summary>
        /// One span in millimetres along the slide direction, from StartMm to EndMm.
        /// </summary>
        private sealed class KeyboardSlideInterval
        {
            public double StartMm { get; init; }
            public double EndMm { get; init; }
        }

        /// <summary>
        /// Both lists are get-only and start empty, so callers fill them in place rather than
        /// replacing them.
        /// </summary>
        private sealed class KeyboardSlideContext
        {
            public List<KeyboardSlideCandidate> Candidates { get; } = new List<KeyboardSlideCandidate>();
            public List<KeyboardSlideInterval> Intervals { get; } = new List<KeyboardSlideInterval>();
        }
        /// <summary>
        /// Links one segment index on each side with a span measured on B and the length they
        /// share.
        /// </summary>
        private class CommonLineMatch
        {
            public int SegmentIndexA { get; set; }
            public int SegmentIndexB { get; set; }
            public double StartOnB { get; set; }
            public double EndOnB { get; set; }
            public double CommonLength { get; set; }
        }
        /// <summary>
        /// When no other values are assigned, a point is drawn in lime green with radius 3.
        /// </summary>
        private class NestingDebugPoint
        {
            public Point Position { get; set; }
            public System.Windows.Media.Brush Brush { get; set; } = System.Windows.Media.Brushes.LimeGreen;
            public double Radius { get; set; } = 3.0;
        }
        /// <summary>
        /// Both segments can stay null, and the text fields start empty rather than null, so they
        /// can be formatted without null checks.
        /// </summary>
        private class CollisionDebugInfo
        {
            public Segment2D? SegA { get; set; }
            public Segment2D? SegB { get; set; }
            public Point ClosestA { get; set; }
            public Point ClosestB { get; set; }
            public double Distance { get; set; }
            public string Tag { get; set; } = "";

            public string PieceA { get; set; } = "";

            public string PieceB { get; set; } = "";
        }

        /// <summary>
        /// Every property is init-only, so a hit cannot be changed after it is created.
        /// </summary>
        private sealed class HpglInternalLineHit1016D
        {
            public IsoPiece? Piece { get; init; }
            public IsoSegment? Segment { get; init; }
            public int SegmentIndex { get; init; }
            public double Distance { get; init; }
        }

        /// <summary>
        /// SegmentIndexes starts as an empty list, not null. SegmentCount is stored on its own and
        /// is not derived from that list.
        /// </summary>
        private sealed class HpglLineGroupFeature1016D
        {
            public IsoPiece? Piece { get; init; }
            public List<int> SegmentIndexes { get; init; } = new List<int>();
            public double AngleDeg { get; init; }
            public double LengthMm { get; init; }
            public Point RelativeCenter { get; init; }
            public Size PieceSize { get; init; }
            public Size GroupSize { get; init; }
            public int SegmentCount { get; init; }
            public bool IsClosed { get; init; }
        }

        /// <summary>
        /// Piece starts as a fresh IsoPiece, so it is never null unless a caller assigns null.
        /// </summary>
        private class SegmentSplitRequest
        {
            public IsoPiece Piece { get; set; } = new IsoPiece();
            public int SegmentIndex { get; set; }
            public double DistanceOnSegment { get; set; }
        }
        /// <summary>
        /// Score starts at double.MaxValue, so an attempt that was never scored ranks above any
        /// finite score. The lists and the dictionary start empty, not null.
        /// </summary>
        private sealed class NestingAlternativeResult
        {
            public Dictionary<IsoPiece, PieceNestSnapshot> Snapshot { get; set; } = new Dictionary<IsoPiece, PieceNestSnapshot>();
            public double Score { get; set; } = double.MaxValue;
            public double UsedLength { get; set; }
            public double ConsumptionPercent { get; set; }
            public int PlacedCount { get; set; }
            public int UnplacedCount { get; set; }
            public int CollisionCount { get; set; }
            public List<IsoPiece> UnplacedPieces { get; set; } = new List<IsoPiece>();
            public int AttemptIndex { get; set; }
        }
        /// <summary>
        /// All four lists are get-only and start empty. Results are added to them, never swapped
        /// in.
        /// </summary>
        private sealed class FinalNestingValidationResult
        {
            public List<IsoPiece> CollisionPieces { get; } = new List<IsoPiece>();
            public List<IsoPiece> OutsidePieces { get; } = new List<IsoPiece>();
            public List<string> CollisionPairs { get; } = new List<string>();
            public List<string> CollisionTraces { get; } = new List<string>();
        }
        /// <summary>
        /// Holds a piece's offset together with its geometry lists. Each list starts empty, so a
        /// snapshot with nothing assigned restores no geometry rather than hitting a null.
        /// </summary>
        private sealed class PieceNestSnapshot
        {
            public double OffsetX { get; set; }
            public double OffsetY { get; set; }
            public List<IsoPoint> Contour { get; set; } = new List<IsoPoint>();
            public List<IsoNotch> Notches { get; set; } = new List<IsoNotch>();
            public List<IsoHole> Holes { get; set; } = new List<IsoHole>();
            public List<IsoSegment> Segments { get; set; } = new List<IsoSegment>();
            public List<IsoLabel> Labels { get; set; } = new List<IsoLabel>();
        }

        /// <summary>
        /// The counts read the lists each time. IsOk is true only when both lists are empty.
        /// </summary>
        private sealed class DeepNestPostDocumentValidationResult681
        {
            public List<string> CollisionPairs { get; } = new List<string>();
            public List<string> OutsidePieces { get; } = new List<string>();
            public int CollisionCount => CollisionPairs.Count;
            public int OutsideCount => OutsidePieces.Count;
            public bool IsOk => CollisionCount == 0 && OutsideCount == 0;
        }

        /// <summary>
        /// Dispose lowers the owner's cache depth, never below zero, and clears the cache only when
        /// the depth reaches zero. With nested scopes at depth 2, the first Dispose leaves depth 1
        /// with the cache kept, and the second sets it to null. Clearing _owner makes any later
        /// Dispose do nothing.
        /// </summary>
        private sealed class CollisionBoundsOperationCacheScope893 : IDisposable
        {
            private MainWindow? _owner;
            public CollisionBoundsOperationCacheScope893(MainWindow owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                if (_owner == null) return;
                _owner._collisionBoundsOperationCacheDepth893 = Math.Max(0, _owner._collisionBoundsOperationCacheDepth893 - 1);
                if (_owner._collisionBoundsOperationCacheDepth893 == 0)
                {
                    _owner._collisionBoundsOperationCache893 = null;
                }
                _owner = null;
            }
        }

        /// <summary>
        /// Dispose only lowers the suppression depth, floored at zero. It never raises it, and a
        /// second Dispose on the same scope has no effect.
        /// </summary>
        private sealed class CollisionProbeDiagnosticsScope850 : IDisposable
        {
            private MainWindow? _owner;
            public CollisionProbeDiagnosticsScope850(MainWindow owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                if (_owner == null) return;
                _owner._collisionProbeDiagnosticsSuppressDepth850 = Math.Max(0, _owner._collisionProbeDiagnosticsSuppressDepth850 - 1);
                _owner = null;
            }
        }

        /// <summary>
        /// The candidate set in effect when the scope was created is put back on Dispose. Nested
        /// scopes must be disposed in reverse order, or an outer set would be replaced by a stale
        /// inner one.
        /// </summary>
        private sealed class ManualMoveCandidateScope852 : IDisposable
        {
            private MainWindow? _owner;
            private readonly HashSet<IsoPiece>? _previous;
            public ManualMoveCandidateScope852(MainWindow owner, HashSet<IsoPiece>? previous)
            {
                _owner = owner;
                _previous = previous;
            }

            public void Dispose()
            {
                if (_owner == null) return;
                _owner._manualMoveCandidateScopeDepth852 = Math.Max(0, _owner._manualMoveCandidateScopeDepth852 - 1);
                _owner._manualMoveCandidateSet852 = _previous;
                _owner = null;
            }
        }

        /// <summary>
        /// Every path and state string starts empty rather than null, so string operations on an
        /// unfilled instance do not need null checks.
        /// </summary>
        private sealed class DeepNestWorkflowInfo682
        {
            public string BenchmarkFolder { get; set; } = string.Empty;
            public string ExternalResultsFolder { get; set; } = string.Empty;
            public string SolverCleanSvgPath { get; set; } = string.Empty;
            public string SuggestedResultSvgPath { get; set; } = string.Empty;
            public string ResultFileFilter { get; set; } = string.Empty;
            public string State { get; set; } = string.Empty;
            public string StatusJsonPath { get; set; } = string.Empty;
            public string LastJobJsonPath { get; set; } = string.Empty;
        }
    }
}
