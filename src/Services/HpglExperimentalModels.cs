/*
 * Plain data holders for one parsed plotter drawing. A result object collects raw polylines, text
 * labels, the set of pens seen, unsupported command names and scale metadata. Each path can report
 * whether it is dashed or closed. No parsing logic lives here.
 */
using System.Windows;

namespace PriveVia.Services;

public sealed class HpglExperimentalParseResult
{
    public string SourceName { get; set; } = string.Empty;
    public double ScaleMmPerUnit { get; set; } = 1.0;
    public double RequestedScaleMmPerUnit { get; set; } = 1.0;
    public string RequestedScaleMode { get; set; } = string.Empty;
    public string ScaleSource { get; set; } = string.Empty;
    public double? HeaderScaleMmPerUnit { get; set; }
    public string HeaderMetadataSource { get; set; } = string.Empty;
    public string HeaderScaleRawValue { get; set; } = string.Empty;
    public string HeaderMetadataStatus { get; set; } = string.Empty;
    public string ScaleFallbackReason { get; set; } = string.Empty;
    public int? DeclaredPieceCount1022 { get; set; }
    public double? DeclaredWidthMm1022 { get; set; }
    public double? DeclaredHeightMm1022 { get; set; }
    /// <summary>
    /// Starts at positive infinity, so any finite inference error compares as smaller.
    /// </summary>
    public double CadScaleInferenceError1022 { get; set; } = double.PositiveInfinity;
    public List<HpglExperimentalRawPath> Paths { get; } = new();
    public List<HpglExperimentalLabelRecord> Labels { get; } = new();
    public HashSet<int> PensUsed { get; } = new();
    /// <summary>
    /// Command names compare case-insensitively, so "pa" and "PA" are stored once.
    /// </summary>
    public HashSet<string> UnsupportedCommands { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int CommandCount { get; set; }
}

public sealed class HpglExperimentalLabelRecord
{
    public string Text { get; set; } = string.Empty;
    public Point Position { get; set; }
    public double AngleDeg { get; set; }
    public double SizeX { get; set; }
    public double SizeY { get; set; }
}

public sealed class HpglExperimentalRawPath
{
    public List<Point> Points { get; } = new();
    public int Pen { get; set; }
    public HpglExperimentalPathRole Role { get; set; }
    public string LineType1016M { get; set; } = string.Empty;
    public bool IsGeneratedFromCircle { get; set; }

    /// <summary>
    /// A path is dashed when LineType1016M has text whose first non-space character is not '0'. For
    /// example, "2" is dashed, while " 0" and "" are not.
    /// </summary>
    public bool IsDashedLine1016M =>
        !string.IsNullOrWhiteSpace(LineType1016M) &&
        !LineType1016M.TrimStart().StartsWith("0", StringComparison.Ordinal);

    /// <summary>
    /// Measures the straight distance from the first point to the last. A negative tolerance is
    /// clamped to zero, so only exact coincidence counts. For example, (0,0) to (0.3,0.4) is 0.5
    /// apart, so the path is closed at tolerance 0.5.
    /// </summary>
    public bool IsClosed(double toleranceMm)
    {
        // Fewer than three points can never enclose an area, so these paths are never closed.
        if (Points.Count < 3)
            return false;

        var a = Points[0];
        var b = Points[^1];
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy) <= Math.Max(0, toleranceMm);
    }
}
