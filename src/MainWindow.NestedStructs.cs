/*
 * Declares plain data holders nested in the main window: an axis crossing record, an editor mode
 * enumeration, a set of nesting distance values with flags, and a two-point segment.
 */
using PriveVia.Models;
using System.Windows;

namespace PriveVia;

public partial class MainWindow : Window
{
    private struct AxisCrossing
    {
        public int SegPos;
        public int NextPos;
        public IsoPoint Point;
        public double T;
    }

    /// <summary>
    /// Public unlike the other nested types, so code outside MainWindow can name it as
    /// MainWindow.EditorMode.
    /// </summary>
    public enum EditorMode
{
    None,
    InsertPoint,
    DeletePoint
}

    private struct NestingDistanceInfo
    {
        public double Distance;
        public bool IsCleanOrthogonalOrCollinearContact;
        public double UncleanDistance;
        public bool HasUncleanNearContact;
        public double VertexConeDistance;
        public bool HasVertexConeRisk;
    }

    private struct Segment2D
    {
        public Point A;
        public Point B;
    }
}
