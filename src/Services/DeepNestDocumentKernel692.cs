/*
 * Plain data holders with no behaviour of their own: a variant pairs a piece with a rotation and
 * its collision contours, bounds and area, while a job records run settings and counts. A result
 * gathers placements, unplaced pieces, problem messages and numeric counters. The candidate,
 * collision and pair-check types each carry one trial position or one overlap-and-gap outcome.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

/// <summary>
/// Every member except IsValid is required, so an object initializer must set each of them or the
/// code does not compile; IsValid is false when it is omitted.
/// </summary>
internal sealed class DeepNestDocumentKernelVariant692
{
    public required IsoPiece Piece { get; init; }
    public required double RotationDeg { get; init; }
    public required IReadOnlyList<IReadOnlyList<Point>> CollisionContours { get; init; }
    public required Rect CollisionBounds { get; init; }
    public required double AreaMm2 { get; init; }
    public bool IsValid { get; init; }
}

internal sealed class DeepNestDocumentKernelJob692
{
    public string SourcePath { get; set; } = string.Empty;
    /// <summary>
    /// When left unset, CreatedAt holds default(DateTime), which is DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public double StripUpperBoundMm { get; set; }
    public double StripHeightMm { get; set; }
    public double BufferMm { get; set; }
    public int PieceCount { get; set; }
    public int VariantCount { get; set; }
}

internal sealed class DeepNestDocumentKernelResult692
{
    /// <summary>
    /// The three lists are get-only and created with the object, so they are never null and callers
    /// add entries rather than replacing the list.
    /// </summary>
    public List<DeepNestDocumentKernelPlacement692> Placements { get; } = new();
    public List<DeepNestDocumentKernelUnplaced692> Unplaced { get; } = new();
    public List<string> Problems { get; } = new();

    /// <summary>
    /// Each counter starts at 0, each double at 0.0 and each path string at empty until the owning
    /// code assigns it.
    /// </summary>
    public int ValidPieceCount { get; set; }
    public int PlacedCount { get; set; }
    public int Rotation180Count { get; set; }
    public int CandidatesTested { get; set; }
    public int RejectedByHeight { get; set; }
    public int RejectedByBoundary { get; set; }
    public int RejectedByPolygon { get; set; }
    public int RejectedByBuffer { get; set; }
    public int PairBroadphaseTests { get; set; }
    public int PairExactTests { get; set; }
    public int FinalInvalidPairs { get; set; }
    public int FinalBufferViolations { get; set; }
    public bool FinalTimedOut { get; set; }
    public double FinalMinimumGapMm { get; set; }
    public double MaximumBoundaryExcursionMm { get; set; }
    public double EnvelopeWidthMm { get; set; }
    public double EnvelopeHeightMm { get; set; }
    public double TotalPlacedAreaMm2 { get; set; }
    public double StripUtilizationPercent { get; set; }
    public double EnvelopeUtilizationPercent { get; set; }
    public string PreviewSvgPath { get; set; } = string.Empty;
    public string PlacementsJsonPath { get; set; } = string.Empty;
}

internal sealed class DeepNestDocumentKernelPlacement692
{
    public int Order { get; set; }
    public required IsoPiece Piece { get; init; }
    public string SolverId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public double RotationDeg { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public Rect Bounds { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double AreaMm2 { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a placement built without contours can be iterated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Point>> MaterialContours { get; set; } = Array.Empty<IReadOnlyList<Point>>();
}

internal sealed class DeepNestDocumentKernelUnplaced692
{
    public string SolverId { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

internal sealed class DeepNestDocumentKernelCandidate692
{
    /// <summary>
    /// Piece, Variant and MaterialContours must be given at construction, while the position,
    /// envelope, gap and score values default to zero when omitted.
    /// </summary>
    public required IsoPiece Piece { get; init; }
    public required DeepNestDocumentKernelVariant692 Variant { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public required IReadOnlyList<IReadOnlyList<Point>> MaterialContours { get; init; }
    public Rect Bounds { get; init; }
    public double EnvelopeWidthMm { get; init; }
    public double EnvelopeHeightMm { get; init; }
    public double MinimumGapMm { get; init; }
    public double Score { get; init; }
}

internal sealed class DeepNestDocumentKernelCollision692
{
    public bool HasHardOverlap { get; set; }
    public bool BufferViolation { get; set; }
    public double MinimumGapMm { get; set; }
    /// <summary>
    /// Unlike the other text fields in these types, this one defaults to a dash rather than an
    /// empty string.
    /// </summary>
    public string PairLabel { get; set; } = "-";
    public string Reason { get; set; } = string.Empty;
}

internal sealed class DeepNestDocumentKernelPairCheck692
{
    /// <summary>
    /// Holds the same outcome fields as the collision type but without a pair label; MinimumGapMm
    /// stays 0.0 unless it is set.
    /// </summary>
    public bool HasHardOverlap { get; set; }
    public bool BufferViolation { get; set; }
    public double MinimumGapMm { get; set; }
    public string Reason { get; set; } = string.Empty;
}
