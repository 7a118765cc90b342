/*
 * Plain data types for a polygon nesting run: a job description, a result that gathers counters,
 * placed and unplaced entries and problem messages, and records for a single candidate position
 * and for collision and pair checks. The types have no behaviour and hold only the values their
 * callers set. The candidate type cannot be changed after initialisation, while the others stay
 * mutable.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

/// <summary>
/// Input settings for one run. The setters do no validation, so zero, negative or inconsistent
/// strip sizes and counts are stored as given.
/// </summary>
internal sealed class DeepNestPolygonShadowJob687
{
    public DateTime CreatedAt { get; set; }

    public string SourcePath { get; set; } = string.Empty;

    public double StripUpperBoundMm { get; set; }

    public double StripHeightMm { get; set; }

    public double BufferMm { get; set; }

    public int PieceCount { get; set; }

    public int VariantCount { get; set; }
}

/// <summary>
/// Results of a run. The three lists are get-only and start empty, so callers add to them rather
/// than replace them, and a new result never has null lists.
/// </summary>
internal sealed class DeepNestPolygonShadowResult687
{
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

    public List<DeepNestPolygonShadowPlacement687> Placements { get; } = [];

    public List<DeepNestPolygonShadowUnplaced687> Unplaced { get; } = [];

    public List<string> Problems { get; } = [];
}

internal sealed class DeepNestPolygonShadowPlacement687
{
    public int Order { get; set; }

    /// <summary>
    /// Piece is required and init-only, so no placement can be created without it. The other
    /// members can still change after construction.
    /// </summary>
    public required IsoPiece Piece { get; init; }

    public string SolverId { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public double RotationDeg { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public Rect Bounds { get; set; }

    public double AreaMm2 { get; set; }

    /// <summary>
    /// The default is an empty array rather than null, so the contours can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Point>> MaterialContours { get; set; } = Array.Empty<IReadOnlyList<Point>>();
}

internal sealed class DeepNestPolygonShadowUnplaced687
{
    public string SolverId { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Every member is init-only, and Piece, Variant and MaterialContours must be supplied, so a
/// candidate is fixed once created.
/// </summary>
internal sealed class DeepNestPolygonShadowCandidate687
{
    public required IsoPiece Piece { get; init; }

    public required PolygonNesting.PreparedPolygon Variant { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public required IReadOnlyList<IReadOnlyList<Point>> MaterialContours { get; init; }

    public Rect Bounds { get; init; }

    public double EnvelopeWidthMm { get; init; }

    public double EnvelopeHeightMm { get; init; }

    public double MinimumGapMm { get; init; }

    public double Score { get; init; }
}

internal sealed class DeepNestPolygonShadowCollision687
{
    public bool HasHardOverlap { get; set; }

    public bool BufferViolation { get; set; }

    public double MinimumGapMm { get; set; }

    /// <summary>
    /// The default is "-" rather than empty, unlike Reason.
    /// </summary>
    public string PairLabel { get; set; } = "-";

    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Holds the same overlap, buffer and gap fields as the collision record, but has no pair label.
/// </summary>
internal sealed class DeepNestPolygonPairCheck687
{
    public bool HasHardOverlap { get; set; }

    public bool BufferViolation { get; set; }

    public double MinimumGapMm { get; set; }

    public string Reason { get; set; } = string.Empty;
}
