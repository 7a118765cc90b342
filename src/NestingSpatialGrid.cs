/*
 * Buckets pieces into square grid cells by the cells their bounds overlap, so the pieces near a
 * rectangle can be found without scanning all of them. The constructor fixes the cell size from
 * the buffer and inserts each non-null piece. Query widens the search rectangle by a margin and
 * merges the buckets it touches; the HashSet collapses pieces that span several cells.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PriveVia.Models;

namespace PriveVia;

internal sealed class NestingSpatialGrid
{
    private readonly Dictionary<(int X, int Y), List<IsoPiece>> _cells = new();
    private readonly double _cellSize;

    public NestingSpatialGrid(IEnumerable<IsoPiece> pieces, double bufferMm)
    {
        // Negative buffers count as zero, so a buffer of 10 gives 130-unit cells and any negative
        // buffer gives 120.
        _cellSize = Math.Max(80, 120 + Math.Max(0, bufferMm));
        foreach (var piece in pieces)
        {
            if (piece is not null)
                Insert(piece);
        }
    }

    private void Insert(IsoPiece piece)
    {
        foreach (var key in CellsFor(piece.Bounds))
        {
            if (!_cells.TryGetValue(key, out var bucket))
            {
                bucket = new List<IsoPiece>();
                _cells[key] = bucket;
            }
            bucket.Add(piece);
        }
    }

    public IEnumerable<IsoPiece> Query(Rect bounds, double bufferMm)
    {
        var result = new HashSet<IsoPiece>();
        // The margin is at least 3, so a buffer of 5 widens each side by 8; the result is
        // candidates, not exact overlaps.
        var extra = Math.Max(3, bufferMm + 3);
        foreach (var key in CellsFor(bounds, extra))
        {
            if (!_cells.TryGetValue(key, out var bucket))
                continue;
            foreach (var piece in bucket)
                result.Add(piece);
        }
        return result;
    }

    private IEnumerable<(int X, int Y)> CellsFor(Rect bounds, double extra = 0)
    {
        if (bounds.IsEmpty)
            yield break;
        var left = bounds.Left - extra;
        var top = bounds.Top - extra;
        var right = bounds.Right + extra;
        var bottom = bounds.Bottom + extra;
        var minX = ToCell(left);
        var maxX = ToCell(right);
        var minY = ToCell(top);
        var maxY = ToCell(bottom);
        for (var x = minX; x <= maxX; x++)
        for (var y = minY; y <= maxY; y++)
            yield return (x, y);
    }

    /// <summary>
    /// Floor keeps negative coordinates in cells below zero, so -10 with 120-unit cells maps to
    /// cell -1, not 0.
    /// </summary>
    private int ToCell(double value) => (int)Math.Floor(value / _cellSize);
}
