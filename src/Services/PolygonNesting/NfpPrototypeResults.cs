/*
 * Property bags that hold one NFP prototype run: a per-pair result with candidate counts, boundary
 * diagnostics and contact data, and a summary with run totals and the list of pair results.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using PriveVia.Models;
namespace PriveVia.Services.PolygonNesting;

internal sealed class NfpPairPrototypeResult
{
    public int CandidateTranslations { get; set; }

    public int UniqueTranslations { get; set; }

    public int VertexVertexCandidates { get; set; }

    public int VertexEdgeCandidates { get; set; }

    public int TouchingCandidates { get; set; }

    public int OverlappingCandidates { get; set; }

    public int SeparatedCandidates { get; set; }

    public bool InteriorAnchorPlacementForbidden { get; set; }

    public bool InteriorAnchorsAvailable { get; set; }

    public int ContactQuadrants { get; set; }

    public bool TimedOut { get; set; }

    /// <summary>
    /// Has no initializer, so it reads as null until set.
    /// </summary>
    public string Problem { get; set; }

    public int OrderedBoundaryPoints { get; set; }

    public double OrderedBoundaryArea { get; set; }

    public bool OrderedBoundaryClockwise { get; set; }

    public int OrderedBoundarySelfIntersections { get; set; }

    public bool ForbiddenAnchorInsideOrderedBoundary { get; set; }

    public int OrderedBoundarySeparatedChords { get; set; }

    public double OrderedBoundaryAngularCoverageDeg { get; set; }

    public int TracedBoundaryPoints { get; set; }

    public double TracedBoundaryArea { get; set; }

    public int TracedBoundarySelfIntersections { get; set; }

    public bool ForbiddenAnchorInsideTracedBoundary { get; set; }

    public int TracedBoundarySeparatedChords { get; set; }

    public int TracedBoundaryInsertedContacts { get; set; }

    public int GraphBoundaryPoints { get; set; }

    public double GraphBoundaryArea { get; set; }

    public int GraphBoundarySelfIntersections { get; set; }

    public bool ForbiddenAnchorInsideGraphBoundary { get; set; }

    public int GraphBoundarySeparatedChords { get; set; }

    public int GraphBoundaryInsertedContacts { get; set; }

    public int GraphBoundaryRepairedChords { get; set; }

    public bool DenseContactPassUsed { get; set; }

    public int DenseContactCandidates { get; set; }

    public int DenseContactsAdded { get; set; }

    /// <summary>
    /// Defaults to "-" so an unnamed pair still shows a value instead of null.
    /// </summary>
    public string PairName { get; set; } = "-";


    /// <summary>
    /// Starts at positive infinity, not zero, so an unset value never looks like a zero-distance
    /// contact.
    /// </summary>
    public double MinimumContactDistanceMm { get; set; } = double.PositiveInfinity;

}

/// <summary>
/// Its totals are plain settable values; nothing here computes them from Pairs.
/// </summary>
internal sealed class NfpPrototypeSummary
{
    public int RequestedPairs { get; set; }

    public int CompletedPairs { get; set; }

    public int TotalCandidates { get; set; }

    public int TotalContacts { get; set; }

    public int TotalForbidden { get; set; }

    /// <summary>
    /// Separate from each pair's own TimedOut flag.
    /// </summary>
    public bool TimedOut { get; set; }

    /// <summary>
    /// Get-only and created with each instance, so it is never null; callers add results to it and
    /// cannot replace it.
    /// </summary>
    public List<NfpPairPrototypeResult> Pairs { get; } = new List<NfpPairPrototypeResult>();

}
