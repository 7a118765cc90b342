/*
 * Declares the shared data shapes for a pilot nesting routine. Summary is the one mutable record:
 * it collects best lengths, seed names, candidate placement lists and counters across runs. The
 * other records are init-only and are built once per step: piece groups with their rotated
 * variants, placed rectangles, scored candidate probes, beam-search states, orderings, and
 * NFP-lite cache and request payloads. Three comparers order beam states. Each compares the right
 * edge, then the skyline envelope, then the bottleneck drop, treating values within 0.05 of each
 * other as equal. After that it prefers more contacts and fewer deviations, and it ends on an
 * ordinal path signature, so ordering is deterministic.
 */
namespace PriveVia.Services.PolygonNesting
{
    using System.Windows;
    using PriveVia.Models;

    internal static partial class FastNestingV3Pilot
    {
        internal sealed partial class Summary
        {
            /// <summary>
            /// Starts at positive infinity, so before any result is stored every finite length is
            /// smaller than it.
            /// </summary>
            public double EliteLengthMm { get; set; } = double.PositiveInfinity;
            /// <summary>
            /// "-" is the placeholder shown before any seed has been recorded; the other name and
            /// trace strings below use the same default.
            /// </summary>
            public string EliteSeedName { get; set; } = "-";
            public double BestApproximateLengthMm { get; set; } = double.PositiveInfinity;
            public double BestHardValidLengthMm { get; set; } = double.PositiveInfinity;
            public string BestApproximateSeed { get; set; } = "-";
            public string BestHardValidSeed { get; set; } = "-";
            public string Problem { get; set; } = string.Empty;
            public string NfpLiteProblem { get; set; } = string.Empty;
            public string NfpLiteReplayProblem { get; set; } = string.Empty;
            public string NfpLiteFrontierProblem { get; set; } = string.Empty;
            public string NfpLiteShadowProblem { get; set; } = string.Empty;
            /// <summary>
            /// Starts as NaN rather than infinity. Every ordered comparison against NaN is false,
            /// so it never wins a less-than test until a real value is assigned.
            /// </summary>
            public double NfpLiteBeamLengthAlternativeMm { get; set; } = double.NaN;
            public string NfpLiteBeamProblem { get; set; } = string.Empty;
            public string NfpLitePromotionProblem { get; set; } = string.Empty;
            /// <summary>
            /// Get-only and created empty. Callers add to or clear this list in place and cannot
            /// swap it for another instance; the same holds for the other placement lists here.
            /// </summary>
            public List<ExperimentalKernelPlacement> NfpLiteBeamCandidatePlacements { get; } = new();
            public double NfpLitePortfolioBestLengthMm { get; set; } = double.PositiveInfinity;
            public string NfpLitePortfolioBestOrder { get; set; } = "-";
            public string NfpLitePortfolioOrderTrace { get; set; } = "-";
            public string NfpLitePortfolioProblem { get; set; } = string.Empty;
            public List<ExperimentalKernelPlacement> NfpLitePortfolioBestPlacements { get; } = new();
            public double NfpLiteAdaptiveLengthMm { get; set; } = double.PositiveInfinity;
            public string NfpLiteAdaptiveProblem { get; set; } = string.Empty;
            public List<ExperimentalKernelPlacement> NfpLiteAdaptiveCandidatePlacements { get; } = new();
            public double NfpLiteAdaptiveRotationLengthMm { get; set; } = double.PositiveInfinity;
            public string NfpLiteAdaptiveRotationSource { get; set; } = "-";
            public string NfpLiteAdaptiveRotationProblem { get; set; } = string.Empty;
            public List<ExperimentalKernelPlacement> NfpLiteAdaptiveRotationCandidatePlacements { get; } = new();
            /// <summary>
            /// Uses ordinal comparison, so source names are matched case-sensitively, and adding a
            /// name that is already present leaves the set unchanged.
            /// </summary>
            internal HashSet<string> CompletePortfolioVisitedSources { get; } = new(StringComparer.Ordinal);
            internal List<string> CompletePortfolioTraceEntries { get; } = new();
            public string CompletePortfolioSourceTrace { get; set; } = "-";
            /// <summary>
            /// The integer counters and flags from here on start at 0 and false until a run assigns
            /// them.
            /// </summary>
            public int NfpLiteAdaptiveRotationPieceAlternatives { get; set; }
            public int NfpLiteAdaptiveRotationAlternatives { get; set; }
            public int NfpLiteAdaptiveRotationBranches { get; set; }
            public int NfpLiteAdaptiveRotationDeviations { get; set; }
            public int NfpLiteAdaptiveRotationOrderDeviations { get; set; }
            public int NfpLiteAdaptiveRotationBackboneBranches { get; set; }
            public int NfpLiteAdaptiveRotationNfpBranches { get; set; }
            public int NfpLiteAdaptiveRotationPrunedStates { get; set; }
            public int NfpLiteAdaptiveRotationPairRequests { get; set; }
            public int NfpLiteAdaptiveRotationCacheEntries { get; set; }
            public int NfpLiteAdaptiveRotationCacheHits { get; set; }
            public int NfpLiteAdaptiveRotationCacheMisses { get; set; }
            public int NfpLiteAdaptiveRotationGeneratedOffsets { get; set; }
            public int NfpLiteAdaptiveRotationCandidatePoses { get; set; }
            public int NfpLiteAdaptiveRotationKernelChecks { get; set; }
            public int NfpLiteAdaptiveRotationKernelValid { get; set; }
            public int NfpLiteAdaptiveRotationNfpSelections { get; set; }
            public int NfpLiteAdaptiveRotationBackboneSelections { get; set; }
            public int NfpLiteAdaptiveRotationPiecesBeforeFallback { get; set; }
            public int NfpLiteAdaptiveRotationFallbackTailPieces { get; set; }
            public bool NfpLiteAdaptiveRotationFallbackCompleted { get; set; }
            public bool NfpLiteAdaptiveRotationSelectedPieceOnly { get; set; }
            /// <summary>
            /// Unlike the other length fields, this one defaults to 0 rather than infinity, so an
            /// unset value looks like a zero length.
            /// </summary>
            public double NfpLiteAdaptiveRotationPieceOnlyLengthMm { get; set; }
            public double NfpLiteAdaptiveRotationGainMm { get; set; }
            public double NfpLiteAdaptiveRotationElapsedMilliseconds { get; set; }
            public bool NfpLiteAdaptiveRotationComplete { get; set; }
            public bool NfpLiteAdaptiveRotationHardValid { get; set; }
            public bool NfpLiteAdaptiveRotationGeometryCutoff { get; set; }
            public bool NfpLiteAdaptiveRotationTimedOut { get; set; }
            public bool NfpLiteAdaptiveRotationRolledBack { get; set; }
            public bool NfpLiteAdaptiveRotationCandidateAvailable { get; set; }
            public bool NfpLiteAdaptiveRotationPieceOnlyComplete { get; set; }
            public List<ExperimentalKernelPlacement> BestHardValidPlacements { get; } = new();
            /// <summary>
            /// Keyed by policy name with ordinal, case-sensitive matching.
            /// </summary>
            internal Dictionary<string, PolicyStats> PolicyResults { get; } = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// Bundles one piece with all of its prepared variants and size statistics. Piece and
        /// Variants must be set in the object initializer, and the numeric fields default to 0 when
        /// omitted.
        /// </summary>
        private sealed class PieceGroup
        {
            public required IsoPiece Piece { get; init; }
            public required List<VariantBox> Variants { get; init; }
            public double MaximumArea { get; init; }
            public double MaximumWidth { get; init; }
            public double MaximumHeight { get; init; }
            public double MaximumSide { get; init; }
            public double MinimumSide { get; init; }
            public double MaximumPerimeter { get; init; }
            public double AspectRatio { get; init; }
        }

        /// <summary>
        /// One prepared orientation of a piece: the polygon, its bounding rectangle in local
        /// coordinates, and the points it exposes for contact-based candidate generation.
        /// </summary>
        private sealed class VariantBox
        {
            public required PreparedPolygon Polygon { get; init; }
            public required Rect LocalBounds { get; init; }
            public required IReadOnlyList<Point> FeaturePoints { get; init; }
        }

        /// <summary>
        /// A placement that has been committed to a partial layout, stored together with its
        /// bounding rectangle and the variant it used. The beam states below hold lists of these.
        /// </summary>
        private sealed class RectPlacement
        {
            public required ExperimentalKernelPlacement Placement { get; init; }
            public required Rect Bounds { get; init; }
            public required VariantBox Variant { get; init; }
        }

        /// <summary>
        /// One scored trial position for a piece, carrying its bounds, rank score, overlap area and
        /// count, contact count, whether its rectangle is separated, and whether it came from a
        /// feature contact.
        /// </summary>
        private sealed class CandidateProbe
        {
            public required ExperimentalKernelPlacement Placement { get; init; }
            public required Rect Bounds { get; init; }
            public required VariantBox Variant { get; init; }
            public required double EnvelopeMm { get; init; }
            public required double RankScore { get; init; }
            public required double BoundsOverlapArea { get; init; }
            public required int BoundsOverlapCount { get; init; }
            public required int Contacts { get; init; }
            public required bool RectangleSeparated { get; init; }
            public required bool FromFeatureContact { get; init; }
        }

        /// <summary>
        /// A node in the shadow beam search: the rectangles placed so far, the current right edge,
        /// and counters used only for ranking. PathSignature is the last tie-breaker.
        /// </summary>
        private sealed class ShadowBeamState
        {
            public required List<RectPlacement> Placed { get; init; }
            public required double CurrentRight { get; init; }
            public required bool IsPureBackbone { get; init; }
            public required int NfpSelections { get; init; }
            public required int TotalContacts { get; init; }
            public required string PathSignature { get; init; }
        }

        /// <summary>
        /// Sorts better states first. The comparison steps run in order and stop at the first one
        /// that decides.
        /// </summary>
        private sealed class ShadowBeamStateComparer : IComparer<ShadowBeamState>
        {
            /// <summary>
            /// The comparer holds no state, so a single shared instance serves every sort.
            /// </summary>
            public static readonly ShadowBeamStateComparer Instance = new();
            public int Compare(ShadowBeamState? x, ShadowBeamState? y)
            {
                // The same reference compares equal, and a null sorts after any non-null state.
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                // Values closer than 0.05 count as equal. For example, right edges 100.00 and
                // 100.04 tie and fall through to the envelope test, while 100.00 against 100.06
                // returns -1.
                const double tolerance = 0.05;
                int result = CompareDouble(x.CurrentRight, y.CurrentRight, tolerance);
                if (result != 0) return result;
                // The skyline is computed from Placed on every call rather than stored on the
                // state. A sort therefore evaluates it once per comparison for each side.
                var xSkyline = ComputeShadowBeamSkyline(x.Placed);
                var ySkyline = ComputeShadowBeamSkyline(y.Placed);
                result = CompareDouble(xSkyline.Envelope, ySkyline.Envelope, tolerance);
                if (result != 0) return result;
                result = CompareDouble(xSkyline.BottleneckDrop, ySkyline.BottleneckDrop, tolerance);
                if (result != 0) return result;
                // The arguments are swapped on purpose, so the state with more contacts sorts
                // first.
                result = y.TotalContacts.CompareTo(x.TotalContacts);
                if (result != 0) return result;
                // When everything above ties, fewer NFP selections sort first.
                result = x.NfpSelections.CompareTo(y.NfpSelections);
                if (result != 0) return result;
                // Ordinal comparison of the path signature makes the order deterministic for
                // states that match on every measure above.
                return string.CompareOrdinal(x.PathSignature, y.PathSignature);
            }
            /// <summary>
            /// Returns -1 or 1 only when the gap exceeds the tolerance, and 0 inside the band.
            /// </summary>
            static int CompareDouble(double x, double y, double tolerance)
            {
                if (x < y - tolerance) return -1;
                if (x > y + tolerance) return 1;
                return 0;
            }
        }

        /// <summary>
        /// A node in the adaptive beam search. Besides the placed rectangles, it carries the
        /// placements not yet used and counters for NFP, backbone, fallback and out-of-order
        /// choices.
        /// </summary>
        private sealed class AdaptiveBeamState
        {
            public required List<RectPlacement> Placed { get; init; }
            public required List<ExperimentalKernelPlacement> Remaining { get; init; }
            public required double CurrentRight { get; init; }
            public required int NfpSelections { get; init; }
            public required int BackboneSelections { get; init; }
            public required int TotalContacts { get; init; }
            public required int OrderDeviations { get; init; }
            public required int FallbackSelections { get; init; }
            public required string PathSignature { get; init; }
        }

        /// <summary>
        /// Uses the same ranking as the shadow comparer, but inserts a preference for fewer order
        /// deviations after contacts and before NFP selections.
        /// </summary>
        private sealed class AdaptiveBeamStateComparer : IComparer<AdaptiveBeamState>
        {
            public static readonly AdaptiveBeamStateComparer Instance = new();
            public int Compare(AdaptiveBeamState? x, AdaptiveBeamState? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                const double tolerance = 0.05;
                int result = CompareAdaptiveDouble(x.CurrentRight, y.CurrentRight, tolerance);
                if (result != 0) return result;
                var xSkyline = ComputeShadowBeamSkyline(x.Placed);
                var ySkyline = ComputeShadowBeamSkyline(y.Placed);
                result = CompareAdaptiveDouble(xSkyline.Envelope, ySkyline.Envelope, tolerance);
                if (result != 0) return result;
                result = CompareAdaptiveDouble(xSkyline.BottleneckDrop, ySkyline.BottleneckDrop, tolerance);
                if (result != 0) return result;
                result = y.TotalContacts.CompareTo(x.TotalContacts);
                if (result != 0) return result;
                // With contacts tied, a path that kept closer to the baseline order, having fewer
                // deviations, wins.
                result = x.OrderDeviations.CompareTo(y.OrderDeviations);
                if (result != 0) return result;
                result = x.NfpSelections.CompareTo(y.NfpSelections);
                if (result != 0) return result;
                return string.CompareOrdinal(x.PathSignature, y.PathSignature);
            }
            /// <summary>
            /// Applies the same tolerance band test as the shadow comparer.
            /// </summary>
            static int CompareAdaptiveDouble(double x, double y, double tolerance)
            {
                if (x < y - tolerance) return -1;
                if (x > y + tolerance) return 1;
                return 0;
            }
        }

        /// <summary>
        /// One choice available at an adaptive step, tying a baseline placement to its group and
        /// variant. Backbone is required but nullable: it has to be set explicitly, and null is
        /// allowed.
        /// </summary>
        private sealed class AdaptivePieceOption
        {
            public required int ChoiceIndex { get; init; }
            public required ExperimentalKernelPlacement BaselinePlacement { get; init; }
            public required PieceGroup Group { get; init; }
            public required VariantBox Variant { get; init; }
            public required CandidateProbe? Backbone { get; init; }
        }

        /// <summary>
        /// Extends the adaptive state with a count of rotation deviations, meaning steps that took
        /// a rotation alternative.
        /// </summary>
        private sealed class AdaptiveRotationBeamState
        {
            public required List<RectPlacement> Placed { get; init; }
            public required List<ExperimentalKernelPlacement> Remaining { get; init; }
            public required double CurrentRight { get; init; }
            public required int NfpSelections { get; init; }
            public required int BackboneSelections { get; init; }
            public required int TotalContacts { get; init; }
            public required int OrderDeviations { get; init; }
            public required int RotationDeviations { get; init; }
            public required int FallbackSelections { get; init; }
            public required string PathSignature { get; init; }
        }

        /// <summary>
        /// After contacts, this comparer prefers fewer rotation deviations first, then fewer order
        /// deviations, then fewer NFP selections.
        /// </summary>
        private sealed class AdaptiveRotationBeamStateComparer : IComparer<AdaptiveRotationBeamState>
        {
            public static readonly AdaptiveRotationBeamStateComparer Instance = new();
            public int Compare(AdaptiveRotationBeamState? x, AdaptiveRotationBeamState? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return 1;
                if (y == null) return -1;
                const double tolerance = 0.05;
                int result = CompareRotationAdaptiveDouble(x.CurrentRight, y.CurrentRight, tolerance);
                if (result != 0) return result;
                var xSkyline = ComputeShadowBeamSkyline(x.Placed);
                var ySkyline = ComputeShadowBeamSkyline(y.Placed);
                result = CompareRotationAdaptiveDouble(xSkyline.Envelope, ySkyline.Envelope, tolerance);
                if (result != 0) return result;
                result = CompareRotationAdaptiveDouble(xSkyline.BottleneckDrop, ySkyline.BottleneckDrop, tolerance);
                if (result != 0) return result;
                result = y.TotalContacts.CompareTo(x.TotalContacts);
                if (result != 0) return result;
                // Rotation deviations are compared before order deviations, so of two equal
                // layouts the one with fewer rotation changes ranks higher even if it reorders
                // more.
                result = x.RotationDeviations.CompareTo(y.RotationDeviations);
                if (result != 0) return result;
                result = x.OrderDeviations.CompareTo(y.OrderDeviations);
                if (result != 0) return result;
                result = x.NfpSelections.CompareTo(y.NfpSelections);
                if (result != 0) return result;
                return string.CompareOrdinal(x.PathSignature, y.PathSignature);
            }
            /// <summary>
            /// Applies the same 0.05 tolerance band as the other comparers.
            /// </summary>
            static int CompareRotationAdaptiveDouble(double x, double y, double tolerance)
            {
                if (x < y - tolerance) return -1;
                if (x > y + tolerance) return 1;
                return 0;
            }
        }

        /// <summary>
        /// Like AdaptivePieceOption, with a flag that marks options using a rotation other than the
        /// baseline's.
        /// </summary>
        private sealed class AdaptiveRotationOption
        {
            public required int ChoiceIndex { get; init; }
            public required ExperimentalKernelPlacement BaselinePlacement { get; init; }
            public required PieceGroup Group { get; init; }
            public required VariantBox Variant { get; init; }
            public required CandidateProbe? Backbone { get; init; }
            public required bool IsRotationAlternative { get; init; }
        }

        /// <summary>
        /// A finished layout with its seed, policy, placements, rectangles, total length, secondary
        /// score and signature.
        /// </summary>
        private sealed class CandidateSolution
        {
            public required string SeedName { get; init; }
            public required PlacementPolicy Policy { get; init; }
            public required List<ExperimentalKernelPlacement> Placements { get; init; }
            public required List<Rect> Bounds { get; init; }
            public required double LengthMm { get; init; }
            public required double SecondaryScore { get; init; }
            public required string Signature { get; init; }
        }

        /// <summary>
        /// A stored good ordering: the piece order, the rotation chosen for each piece, the
        /// resulting length and a signature of the order. Rotations is keyed by IsoPiece, so
        /// lookups rely on that type's equality.
        /// </summary>
        private sealed class EliteGenome
        {
            public required string SeedName { get; init; }
            public required List<PieceGroup> Order { get; init; }
            public required Dictionary<IsoPiece, double> Rotations { get; init; }
            public required double LengthMm { get; init; }
            public required string OrderSignature { get; init; }
        }

        /// <summary>
        /// Describes one ordering to try. Only SeedName, Order and Policy are required, and the
        /// optional fields carry defaults that mark them as unused.
        /// </summary>
        private sealed class OrderPlan
        {
            public required string SeedName { get; init; }
            public required List<PieceGroup> Order { get; init; }
            public required PlacementPolicy Policy { get; init; }
            public string AdaptiveKind { get; init; } = string.Empty;
            /// <summary>
            /// -1 means the plan has no elite source index; EliteSourceSeed uses "-" in the same
            /// way.
            /// </summary>
            public int EliteSourceIndex { get; init; } = -1;
            public string EliteSourceSeed { get; init; } = "-";
            /// <summary>
            /// Null when the plan gives no preferred rotation per piece.
            /// </summary>
            public Dictionary<IsoPiece, double>? PreferredRotations { get; init; }
            public bool IsAdaptiveElite { get; init; }
            /// <summary>
            /// The forced alternative rank and the second one default to 0.
            /// </summary>
            public int ForcedAlternativeRank { get; init; }
            /// <summary>
            /// -1 means no piece index has been set for the forced alternative; the second index
            /// further down uses the same default.
            /// </summary>
            public int ForcedAlternativePieceIndex { get; init; } = -1;
            public int SecondForcedAlternativeRank { get; init; }
            public int SecondForcedAlternativePieceIndex { get; init; } = -1;
        }

        /// <summary>
        /// A cached set of relative offsets between two variants, reused so they need not be
        /// generated again.
        /// </summary>
        private sealed class NfpLiteCacheEntry
        {
            public required IReadOnlyList<Point> RelativeOffsets { get; init; }
        }

        /// <summary>
        /// The inputs for one NFP-lite pair query: the anchor and candidate placements with their
        /// variants, the already-placed prefix, the prefix's right edge, and the baseline envelope
        /// to measure against.
        /// </summary>
        private sealed class NfpLitePairRequest
        {
            public required ExperimentalKernelPlacement Anchor { get; init; }
            public required VariantBox AnchorVariant { get; init; }
            public required ExperimentalKernelPlacement Candidate { get; init; }
            public required VariantBox CandidateVariant { get; init; }
            public required IReadOnlyList<ExperimentalKernelPlacement> Prefix { get; init; }
            public required double PrefixRightMm { get; init; }
            public required double BaselineEnvelopeMm { get; init; }
        }

        /// <summary>
        /// A replacement placement together with the local gain, in millimetres, attached to it.
        /// </summary>
        private sealed class NfpLiteReplayCandidate
        {
            public required ExperimentalKernelPlacement Placement { get; init; }
            public required double LocalGainMm { get; init; }
        }

        /// <summary>
        /// A proposed move for a placement, holding its current and proposed bounds, the pieces
        /// listed as blockers, and the envelope the move is projected to give.
        /// </summary>
        private sealed class NfpLiteFrontierCandidate
        {
            public required ExperimentalKernelPlacement Placement { get; init; }
            public required Rect CurrentBounds { get; init; }
            public required Rect ProposedBounds { get; init; }
            public required IReadOnlyList<IsoPiece> Blockers { get; init; }
            public required double ProjectedEnvelopeMm { get; init; }
        }
    }
}
