/*
 * Data shapes for a strip-nesting run. A job holds the strip's dimensions, a buffer and its
 * pieces, and each piece holds rotated variants with their point outlines. A candidate pairs a
 * piece and variant with a trial position, envelope size and score. A placement result gathers the
 * placed and unplaced pieces along with rejection counters and utilization figures. The only logic
 * here is in the computed properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DeepNestShadowPoint685 = PriveVia.Services.DeepNestInternalPoint683;

namespace PriveVia.Services;

internal sealed class DeepNestShadowJob685
{
    public DateTime CreatedAt { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public double StripUpperBoundMm { get; set; }
    public double StripHeightMm { get; set; }
    public double BufferMm { get; set; }
    public List<DeepNestShadowPiece685> Pieces { get; } = new();
    /// <summary>
    /// Recounted on every read by checking each piece's IsValid flag, so it is zero for an empty
    /// list and follows later changes to the flags.
    /// </summary>
    public int ValidPieceCount => Pieces.Count(p => p.IsValid);
}

internal sealed class DeepNestShadowPiece685
{
    public int Index { get; set; }
    public string SolverId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    /// <summary>
    /// RawPointCount and CleanPointCount keep the outline's point count before and after cleaning
    /// side by side.
    /// </summary>
    public int RawPointCount { get; set; }
    public int CleanPointCount { get; set; }
    public bool IsValid { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double AreaMm2 { get; set; }
    public string InvalidReason { get; set; } = string.Empty;
    public List<DeepNestShadowVariant685> Variants { get; } = new();
}

internal sealed class DeepNestShadowVariant685
{
    public double RotationDeg { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double AreaMm2 { get; set; }
    public bool IsValid { get; set; }
    public string PieceSolverId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    /// <summary>
    /// The element type is DeepNestInternalPoint683, reached through the alias declared at the top
    /// of the file.
    /// </summary>
    public List<DeepNestShadowPoint685> Points { get; set; } = new();
    public string InvalidReason { get; set; } = string.Empty;
}

internal sealed class DeepNestShadowPlacementResult685
{
    public int ValidPieceCount { get; set; }
    public int PlacedCount { get; set; }
    public int Rotation180Count { get; set; }
    /// <summary>
    /// Formats the count with the invariant culture, so the text does not depend on the current
    /// culture; a count of 3 gives "3".
    /// </summary>
    public string Rotation180Count180Aware => Rotation180Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public int CandidatesTested { get; set; }
    /// <summary>
    /// Each rejection counter tallies candidates turned down for that reason.
    /// </summary>
    public int RejectedByHeight { get; set; }
    public int RejectedByAabb { get; set; }
    public int RejectedByBoundary { get; set; }
    public double EnvelopeWidthMm { get; set; }
    public double EnvelopeHeightMm { get; set; }
    public double TotalPlacedAreaMm2 { get; set; }
    public double StripUtilizationPercent { get; set; }
    public double EnvelopeUtilizationPercent { get; set; }
    public List<DeepNestShadowPlacement685> Placements { get; } = new();
    public List<DeepNestShadowUnplaced685> Unplaced { get; } = new();
}

internal sealed class DeepNestShadowCandidate685
{
    /// <summary>
    /// Piece and Variant are required and init-only, so the compiler forces both to be set when a
    /// candidate is created, and they cannot be changed afterward.
    /// </summary>
    public required DeepNestShadowPiece685 Piece { get; init; }
    public required DeepNestShadowVariant685 Variant { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double EnvelopeWidthMm { get; init; }
    public double EnvelopeHeightMm { get; init; }
    public double Score { get; init; }
}

internal sealed class DeepNestShadowPlacement685
{
    public int Order { get; set; }
    public string SolverId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public double RotationDeg { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public double AreaMm2 { get; set; }
    /// <summary>
    /// Right and Bottom are derived on each read: X 10 with WidthMm 25 gives Right 35, and Y 5 with
    /// HeightMm 40 gives Bottom 45.
    /// </summary>
    public double Right => X + WidthMm;
    public double Bottom => Y + HeightMm;
}

internal sealed class DeepNestShadowUnplaced685
{
    public string SolverId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
