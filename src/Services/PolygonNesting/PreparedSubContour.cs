/*
 * Describes one classified contour of a prepared piece: its points, its kind, whether it was
 * closed on input, its signed area and its bounds.
 */
using System.Collections.Generic;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

internal sealed class PreparedSubContour
{
    public required IReadOnlyList<Point> Points { get; init; }
    public required PreparedContourKind Kind { get; init; }
    public required bool WasOriginallyClosed { get; init; }
    public required double SignedArea { get; init; }
    public required Rect Bounds { get; init; }
}
