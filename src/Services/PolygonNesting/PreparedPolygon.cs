/*
 * Holds one piece prepared at one rotation: the cleaned outer contour, holes, internal paths and
 * classified sub-contours, separate contour sets and bounds for collision and kernel use, plus
 * winding, closure and point-cleanup counts. Every member except Error must be set when the object
 * is created.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal sealed class PreparedPolygon
{
    public required IsoPiece Piece { get; init; }
    public required double RotationDeg { get; init; }
    public required IReadOnlyList<Point> OuterContour { get; init; }
    public required IReadOnlyList<IReadOnlyList<Point>> Holes { get; init; }
    public required IReadOnlyList<IReadOnlyList<Point>> InternalPaths { get; init; }
    public required IReadOnlyList<PreparedSubContour> SubContours { get; init; }
    public required IReadOnlyList<IReadOnlyList<Point>> CollisionContours { get; init; }
    public required IReadOnlyList<IReadOnlyList<Point>> KernelPaths { get; init; }
    public required Rect Bounds { get; init; }
    public required Rect CollisionBounds { get; init; }
    public required Rect KernelBounds { get; init; }
    public required double SignedArea { get; init; }
    public required bool IsClockwise { get; init; }
    public required bool IsClosed { get; init; }
    public required bool IsSimple { get; init; }
    public required int OriginalPointCount { get; init; }
    public required int PreparedPointCount { get; init; }
    public required int RemovedDuplicatePoints { get; init; }
    public required int RemovedCollinearPoints { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Valid only when Error is blank, the outline is closed and simple, it has at least four outer
    /// points and its area magnitude exceeds 1e-6. The sign is ignored, so either winding passes,
    /// while a three-point outline fails.
    /// </summary>
    public bool IsValid => string.IsNullOrWhiteSpace(Error) && IsClosed && IsSimple && OuterContour.Count >= 4 && Math.Abs(SignedArea) > 1e-6;
}
