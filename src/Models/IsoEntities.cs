/*
 * Defines the geometry model for loaded parts: points, segments, notches, holes, labels and the
 * piece that owns them. A piece keeps its shape in local coordinates and its placement in OffsetX
 * and OffsetY, and Bounds adds that offset as it reads the contour. Any change to the offsets, or
 * to the contour, segment, notch or hole collections, bumps CollisionRevision, so comparing
 * revisions shows whether geometry changed. SaveOriginalContour and RestoreOriginalContour keep a
 * deep-copied snapshot of the contour that can be put back later.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PriveVia.Models;

public enum IsoEntityType { Rapid, Cut, Drill, Notch, InternalMark }
// VNotch, Rectangular, VCornerOpening e Notch1 sono i nomi che disegno, selezione e anteprima danno alla tacca V.
public enum NotchType { V, T, Triangle, Slit, DrillMark, VNotch = V, Rectangular = V, VCornerOpening = V, Notch1 = V }
/// <summary>
/// Round and Square share values with Drill and AuxiliaryDrill, so they compare equal, and
/// Enum.ToString may return either name for the same value.
/// </summary>
public enum IsoHoleType { Drill, AuxiliaryDrill, Round = Drill, Square = AuxiliaryDrill }

public sealed class IsoPoint
{
    public double X { get; set; }
    public double Y { get; set; }

    public IsoPoint() { }
    public IsoPoint(double x, double y) { X = x; Y = y; }

    public Point ToWpf() => new(X, Y);

    public IsoPoint Clone() => new(X, Y);
    /// <summary>
    /// Formats with the invariant culture and at most three decimals, dropping trailing zeros, so a
    /// point at 10 and 2.5 prints as X10 Y2.5.
    /// </summary>
    public override string ToString() => $"X{X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} Y{Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}";
}

public sealed class IsoSegment
{
    public IsoPoint A { get; set; } = new();
    public IsoPoint B { get; set; } = new();
    public IsoEntityType Type { get; set; } = IsoEntityType.Cut;
    public string OriginalLine { get; set; } = string.Empty;
}

public class IsoNotch
{
    public IsoPoint Position { get; set; } = new();
    public NotchType Type { get; set; } = NotchType.Slit;
    public double Size { get; set; } = 8;    // עומק/רוחב בסיסי
    public double Width { get; set; } = 5;
    public double AngleDeg { get; set; } = -90;
    public bool IsInternal { get; set; } = true;
    /// <summary>
    /// Has no default, so it stays null until assigned.
    /// </summary>
    public IsoPoint EndPosition { get; set; }
}

public sealed class IsoHole
{
    public IsoHoleType Type { get; set; }
    public IsoPoint Center { get; set; } = new();
    public double Diameter { get; set; } = 3;
}

public sealed class IsoLabel
{
    public IsoPoint Position { get; set; } = new();
    public double AngleDeg { get; set; }
    public string Text { get; set; } = string.Empty;
    public string MirrorText { get; set; } = string.Empty;
}

public sealed class IsoPiece
{
    public string Name { get; set; } = "Piece";
    private double _offsetX;
    private double _offsetY;

    public double OffsetX
    {
        get => _offsetX;
        set
        {
            // The comparison is exact, so writing the current value again leaves the revision
            // unchanged.
            if (_offsetX == value) return;
            _offsetX = value;
            CollisionRevision++;
        }
    }

    public double OffsetY
    {
        get => _offsetY;
        set
        {
            if (_offsetY == value) return;
            _offsetY = value;
            CollisionRevision++;
        }
    }

    public int StartPointIndex { get; set; }
    public ObservableCollection<IsoPoint> Contour { get; } = new();
    public ObservableCollection<IsoSegment> Segments { get; } = new();
    public ObservableCollection<IsoNotch> Notches { get; } = new();
    public ObservableCollection<IsoHole> Holes { get; } = new();
    public ObservableCollection<IsoLabel> Labels { get; } = new();
    public List<int> DisabledSegmentIndexes { get; set; } = new();
    public List<int> CommonLineDisabledSegmentIndexes { get; set; } = new();
    public List<int> ReversedSegmentIndexes { get; set; } = new();
    public List<IsoPoint> ButterflyFoldLine { get; set; } = new();
    public List<IsoPoint> OriginalContour { get; set; } = new();
    public string ButterflyGroupId { get; set; } = "";

    /// <summary>
    /// Only these four collections are watched: adding, removing or replacing items bumps the
    /// revision. Changes to Labels and in-place edits to a point's X or Y leave it unchanged unless
    /// InvalidateCollisionGeometry is called.
    /// </summary>
    public IsoPiece()
    {
        Contour.CollectionChanged += (_, _) => InvalidateCollisionGeometry();
        Segments.CollectionChanged += (_, _) => InvalidateCollisionGeometry();
        Notches.CollectionChanged += (_, _) => InvalidateCollisionGeometry();
        Holes.CollectionChanged += (_, _) => InvalidateCollisionGeometry();
    }

    public void InvalidateCollisionGeometry() => CollisionRevision++;
    /// <summary>
    /// Grows by one for each detected change; comparing it with an earlier reading shows whether
    /// geometry changed in between.
    /// </summary>
    public int CollisionRevision { get; private set; }
    public bool Locked { get; set; }
    public bool HasCollision { get; set; }
    public bool IsButterflySplit { get; set; }
    public IsoPoint ButterflyAxisStart { get; set; }
    public IsoPoint ButterflyAxisEnd { get; set; }
    public double? SymmetryAxisX { get; set; }
    public double? SymmetryAxisY { get; set; }
    public bool ButterflyCutEnabled { get; set; }
    /// <summary>
    /// Copies each point into a new IsoPoint, so later in-place edits to Contour points do not
    /// alter the snapshot.
    /// </summary>
    public void SaveOriginalContour()
    {
        OriginalContour.Clear();
        foreach (var pt in Contour) OriginalContour.Add(new IsoPoint(pt.X, pt.Y));
    }
    public void RestoreOriginalContour()
    {
        // With no snapshot saved, the call does nothing; otherwise it copies the points again, so
        // the snapshot survives for another restore.
        if (OriginalContour.Count > 0)
        {
            Contour.Clear();
            foreach (var pt in OriginalContour) Contour.Add(new IsoPoint(pt.X, pt.Y));
            InvalidateCollisionGeometry();
        }
    }

    /// <summary>מחושב מקווי המתאר בלבד.</summary>
    public Rect Bounds
    {
        get
        {
            var ox = OffsetX;
            var oy = OffsetY;
            var hasPoint = false;
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;

            try
            {
                // Count is read once, and points that are null, NaN or infinite are skipped.
                // Example: contour (0,0) and (10,5) with offset (100,20) gives a rect at X100 Y20,
                // 10 wide and 5 high.
                var count = Contour.Count;
                for (var i = 0; i < count; i++)
                {
                    var point = Contour[i];
                    if (point is null
                        || double.IsNaN(point.X) || double.IsNaN(point.Y)
                        || double.IsInfinity(point.X) || double.IsInfinity(point.Y))
                        continue;

                    var x = point.X + ox;
                    var y = point.Y + oy;
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                    hasPoint = true;
                }
            }
            catch (InvalidOperationException)
            {
                // A debounced WPF refresh can observe the contour while a drag
                // operation is replacing it. Returning an empty bound is safer:
                // the next UI pass runs after the move has completed instead of
                // crashing the app from a dispatcher-level collection race.
                return Rect.Empty;
            }
            catch (ArgumentOutOfRangeException)
            {
                // The contour can shrink while it is being read.
                return Rect.Empty;
            }

            // A single usable point gives a zero-size rect, and no usable point gives Rect.Empty.
            return hasPoint
                ? new Rect(new Point(minX, minY), new Point(maxX, maxY))
                : Rect.Empty;
        }
    }
    /// <summary>
    /// Goes through the setters, so each nonzero delta bumps CollisionRevision once.
    /// </summary>
    public void Move(double dx, double dy) { OffsetX += dx; OffsetY += dy; }

    /// <summary>
    /// Compares bounding boxes only. Each box grows by margin on every side, so a gap of up to
    /// twice the margin counts as a hit. With the default of 2, a right edge at 10 and a left edge
    /// at 14 touch and intersect, while a gap of 4.1 does not.
    /// </summary>
    public bool Intersects(IsoPiece other, double margin = 2)
    {
        // A piece without a usable contour never intersects anything.
        if (Bounds.IsEmpty || other.Bounds.IsEmpty) return false;
        var a = Bounds; a.Inflate(margin, margin);
        var b = other.Bounds; b.Inflate(margin, margin);
        return a.IntersectsWith(b);
    }

    public class PlacementArea
    {
        public double WidthMm { get; set; } = 1800;
        public double HeightMm { get; set; } = 5000;
        public double OriginX { get; set; }
        public double OriginY { get; set; }
    }
}
