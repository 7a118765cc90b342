/*
 * Names the kinds of sub-contour: outer boundary, hole, internal path and exterior auxiliary.
 */
namespace PriveVia.Services.PolygonNesting;

internal enum PreparedContourKind
{
    Outer,
    Hole,
    InternalPath,
    ExteriorAuxiliary
}
