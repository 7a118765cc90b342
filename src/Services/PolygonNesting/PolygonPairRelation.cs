/*
 * Gives the three-way outcome of comparing two polygons: separated, touching or overlapping.
 */
namespace PriveVia.Services.PolygonNesting;

internal enum PolygonPairRelation
{
    Separated,
    Touching,
    Overlapping
}
