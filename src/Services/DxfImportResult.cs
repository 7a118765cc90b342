/*
 * Holds the result of a DXF import: the built document, the millimetres-per-unit scale (1.0 by
 * default) and whether units were declared, the entity, path and hole counts, and the names of
 * unsupported entities.
 */
using PriveVia.Models;

namespace PriveVia.Services;

public sealed class DxfImportResult
{
    public IsoDocument Document { get; set; } = new();
    public double MillimetersPerUnit { get; set; } = 1.0;
    public bool UnitsDeclared { get; set; }
    public string UnitDescription { get; set; } = string.Empty;
    public int EntityCount { get; set; }
    public int ClosedPathCount { get; set; }
    public int OpenPathCount { get; set; }
    public int InternalPathCount { get; set; }
    public int HoleCount { get; set; }
    public string[] UnsupportedEntities { get; set; } = Array.Empty<string>();
}
