/*
 * Data types passed into and out of an experimental nesting run. ExperimentalNestingOptions is a
 * mutable settings bag of numeric limits, switches and optional caller-supplied delegates.
 * ExperimentalKernelPlacement and ExperimentalKernelValidationResult are init-only records that
 * the KernelCandidateValidator delegate takes in and returns. ExperimentalLivePlacementUpdate is
 * the payload handed to the LivePlacementApplied callback. ExperimentalNestingResult gathers
 * ExperimentalPiecePlacement entries keyed by IsoPiece, together with an Unplaced string list and
 * measured lengths.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

/// <summary>
/// Every property has a public setter, so a caller can override any default after construction.
/// Properties without an initializer start at 0, false or null; for the delegates, null means no
/// callback is attached.
/// </summary>
public sealed class ExperimentalNestingOptions
{
    public double MarginMm { get; set; } = 0.5;
    public double MaxSeconds { get; set; }
    public double ExpandableAreaWidthMm { get; set; }
    public int MaximumAppliedPieces { get; set; } = 16;
    public int LargeLayoutPieceThreshold { get; set; } = 50;
    public bool AllowCompletionOvertime { get; set; } = true;
    public int CompletionOvertimeMaximumSeconds { get; set; } = 300;
    public int CoreV2DiagnosticPieceLimit { get; set; } = 16;
    public int CoreV2MaximumPairVariants { get; set; } = 96;
    public double CoreV2MaximumSeconds { get; set; } = 1.5d;
    public int CoreV2ControlledPlacementPieceLimit { get; set; } = 16;
    public double CoreV2ControlledPlacementMaximumSeconds { get; set; } = 24.0d;
    public int PostCompactMaximumPasses { get; set; } = 4;
    public int PostCompactMaximumTests { get; set; } = 6000;
    public int LaneMaximumPasses { get; set; } = 3;
    public int LaneMaximumTests { get; set; } = 7000;
    public bool FuseLaneIntoRotation { get; set; } = true;
    public int RotationMaximumPasses { get; set; } = 2;
    public int RotationMaximumTests { get; set; } = 7500;
    public bool RotationCurrentOnlyFirstPass { get; set; } = true;
    public int RotationFocusedPolishStartPass { get; set; } = 3;
    public int RotationFocusedPolishMaximumPieces { get; set; } = 4;
    public int RotationFocusedPolishMaximumTests { get; set; } = 650;
    public int ClusterMaximumTests { get; set; } = 5600;
    public int ClusterMaximumMilliseconds { get; set; } = 20000;
    public int ClusterMaximumRounds { get; set; } = 4;
    public int ClusterInitialMaximumSeeds { get; set; } = 3;
    public int ClusterInitialMaximumPartnersPerSeed { get; set; } = 2;
    public int ClusterInitialPairTestBudget { get; set; } = 500;
    public int ClusterInitialFirstStageBudget { get; set; } = 130;
    public int ClusterInitialSecondStageBudget { get; set; } = 210;
    public int ClusterInitialFirstBeam { get; set; } = 3;
    public int ClusterInitialSecondBeam { get; set; } = 3;
    public int ClusterInitialRankedCandidates { get; set; } = 26;
    public bool DeepNestExternalImportEnabled { get; set; } = true;
    public bool DeepNestDisableInternalWhenExternalCandidate { get; set; } = true;
    public string DeepNestExternalResultsFolder { get; set; } = "";
    public string DeepNestExternalResultFileFilter { get; set; } = "";
    public double DeepNestBorderToleranceMm { get; set; } = 2.0;
    public int RotationModeDegrees { get; set; } = 180;
    public bool EnableDeepnestLikeMutations { get; set; } = true;
    public int MaxMutationOrders { get; set; } = 250;
    public int RandomSeed { get; set; } = 202;
    public bool EnableEliteReinsertion { get; set; } = true;
    public bool FastV3PilotEnabled { get; set; } = true;
    public int FastV3PilotMaximumSolutions { get; set; } = 24;
    public int FastV3PilotHardValidationCount { get; set; } = 3;
    public double FastV3PilotMaximumSeconds { get; set; } = 8.0d;
    /// <summary>
    /// Each callback is nullable and defaults to null, so code that invokes one has to check for
    /// null first, for example with ?.Invoke.
    /// </summary>
    public Action<int>? OvertimeStarted { get; set; }
    public Action<string>? DiagnosticMessage { get; set; }
    public Func<bool>? ShouldStopRequested { get; set; }
    public bool RotationFocusedPolishEnabled { get; set; }
    public bool ClusterStageFirstPieceRotation { get; set; }
    public bool ExperimentalNestingLabEnabled { get; set; }
    public bool ForceMelteLorInternalRoute824 { get; set; }
    public int LockedConstraintCount824 { get; set; }
    public int SpecialConstraintCount824 { get; set; }
    /// <summary>
    /// Null by default, which differs from an empty list, so an unset list and an explicitly empty
    /// one can be told apart.
    /// </summary>
    public List<double>? AllowedRotationDegrees { get; set; }
    /// <summary>
    /// Receives the candidate placement and a read-only list of other placements, and returns an
    /// ExperimentalKernelValidationResult whose IsInvalid flag carries the verdict.
    /// </summary>
    public Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>?
        KernelCandidateValidator { get; set; }
    /// <summary>
    /// Maps a placement to a WPF Rect, the System.Windows rectangle with X, Y, Width and Height.
    /// </summary>
    public Func<ExperimentalKernelPlacement, Rect>? KernelPlacementBoundsProvider { get; set; }
    public Action<ExperimentalLivePlacementUpdate>? LivePlacementApplied { get; set; }
    public double MinimumRealDistanceMm { get; set; }
}

/// <summary>
/// All properties are init-only, so a result cannot change after its object initializer runs. A
/// default instance has IsInvalid false, Kind "valid", and Pair and Reason "-".
/// </summary>
public sealed class ExperimentalKernelValidationResult
{
    /// <summary>
    /// Returns a fresh default instance on every call, so two Valid() results are distinct objects
    /// with equal values.
    /// </summary>
    public static ExperimentalKernelValidationResult Valid() => new();
    /// <summary>
    /// Unlike Valid(), this getter returns one shared instance created once when the type
    /// initializes. Reference comparison against it therefore works, and its init-only properties
    /// keep it from being altered.
    /// </summary>
    public static ExperimentalKernelValidationResult ExactOverlap { get; } = new() { IsInvalid = true, Kind = "exact-overlap", Reason = "EXACT-OVERLAP" };
    public bool IsInvalid { get; init; }
    public string Kind { get; init; } = "valid";
    public string Pair { get; init; } = "-";
    public string Reason { get; init; } = "-";
}

public sealed class ExperimentalLivePlacementUpdate
{
    /// <summary>
    /// The required modifier makes every object initializer set Piece, so the compiler rejects an
    /// update created without one. The numeric members default to zero.
    /// </summary>
    public required IsoPiece Piece { get; init; }
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public double RotationDeg { get; init; }
    public int PlacedCount { get; init; }
    public int TotalCount { get; init; }
}

/// <summary>
/// Init-only like the validation result, so a placement handed to the validator cannot be changed
/// through its properties.
/// </summary>
public sealed class ExperimentalKernelPlacement
{
    public required IsoPiece Piece { get; init; }
    public double OffsetX { get; init; }
    public double OffsetY { get; init; }
    public double RotationDeg { get; init; }
    /// <summary>
    /// Internal, so only code in the same assembly can set or read the prepared polygon. It stays
    /// null when the initializer omits it.
    /// </summary>
    internal PolygonNesting.PreparedPolygon? Polygon { get; init; }
}

/// <summary>
/// Mutable so it can be filled in step by step. Success defaults to false, and the string members
/// start empty rather than null.
/// </summary>
public sealed class ExperimentalNestingResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string StrategyName { get; set; } = string.Empty;
    public double UsedLengthMm { get; set; }
    public double UsedHeightMm { get; set; }
    /// <summary>
    /// Get-only but created empty, so callers add entries rather than replace the dictionary. Keys
    /// follow IsoPiece equality: Add throws on a duplicate piece, while the indexer overwrites the
    /// existing entry.
    /// </summary>
    public Dictionary<IsoPiece, ExperimentalPiecePlacement> Placements { get; } = new();
    public List<string> Unplaced { get; } = new();
    public double MinimumRealDistanceMm { get; set; }
    public double DeepNestDisplayedBestLengthMm1045 { get; set; }
    public double DeepNestSelectedLengthMm1045 { get; set; }
    public string DeepNestExternalSourceFilePath { get; set; } = string.Empty;
    public string DeepNestDisplayedBestFilePath1045 { get; set; } = string.Empty;
    public string DeepNestDisplayedBestMode1045 { get; set; } = string.Empty;
    public bool HasIntegratedPolygonCompaction { get; set; }
}

/// <summary>
/// Unlike ExperimentalKernelPlacement, these values are settable, so an entry already in Placements
/// can be adjusted in place.
/// </summary>
public sealed class ExperimentalPiecePlacement
{
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double RotationDeg { get; set; }
}
