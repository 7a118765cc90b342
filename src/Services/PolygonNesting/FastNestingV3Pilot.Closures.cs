/*
 * Holds the state objects that the nesting search's loops and lambdas share. Each class or struct
 * bundles the fields that one search step reads and writes. The adaptive beam and rotation beam
 * closures finish a partial state greedily in baseline order. When needed, they rewrite the
 * summary to report the fixed-order or piece-only result. The step closure expands one beam state
 * into children deduplicated by path signature and updates branch counters in the summary. The
 * remaining closures deduplicate, quantize and rank candidate coordinates, probes, portfolio
 * solutions and elite genomes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Candidate solutions carry this policy. DiverseShortlistClosure passes it to
    /// GetSelectionScore, and PortfolioSelectionClosure treats only Length as the preferred seed's
    /// policy.
    /// </summary>
    private enum PlacementPolicy
    {
        Length,
        Contact,
        Interlock,
        Bottom
    }

    /// <summary>
    /// Bundles a result list, a cap on hard validations and a signature set so they move as one
    /// value.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct HardValidationQueueLocals
    {
        public List<CandidateSolution> result;
        public int maximumHardValidations;
        public HashSet<string> signatures;
    }

    /// <summary>
    /// Inputs that AdaptiveBeamClosure methods take by ref: an optional stop callback, the usable
    /// area height, the gap in millimetres, a bounds function for placements and the summary that
    /// receives the results.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AdaptiveBeamLocals
    {
        public Func<bool>? externalStop;
        public double areaHeight;
        public double gapMm;
        public Func<ExperimentalKernelPlacement, Rect> boundsProvider;
        public Summary summary;
    }

    /// <summary>
    /// The same inputs as AdaptiveBeamLocals, plus the stopwatch, kernel-check caps and validator
    /// that AddAdaptiveRotationChild uses to decide whether geometry probes may still run.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AdaptiveRotationBeamLocals
    {
        public Func<bool>? externalStop;
        public double areaHeight;
        public double gapMm;
        public Func<ExperimentalKernelPlacement, Rect> boundsProvider;
        public Summary summary;
        public Stopwatch watch;
        public int maximumKernelChecks;
        public Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator;
        public int maximumAnchorsPerState;
        public int maximumKernelChecksPerStatePiece;
    }

    /// <summary>
    /// Wraps the state being expanded so AddAdaptiveRotationChild can take it by ref alongside the
    /// beam locals.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct AdaptiveRotationStateLocals
    {
        public AdaptiveRotationBeamState state;
    }

    private sealed partial class AdaptiveBeamClosure
    {
        /// <summary>
        /// A piece with no entry here makes completion return null.
        /// </summary>
        public Dictionary<IsoPiece, PieceGroup> groupByPiece = null!;
        /// <summary>
        /// Fixed-order placements; their count is the number of pieces a complete state must hold.
        /// </summary>
        public List<ExperimentalKernelPlacement> baseline = null!;
        /// <summary>
        /// Reported as both hard-valid and candidate-available when the summary is rolled back to
        /// the fixed order.
        /// </summary>
        public bool sourceKnownHardValid;

        /// <summary>
        /// Finishes a partial state greedily. Each pass takes the first remaining baseline
        /// placement, keeps its rotation, places it at the backbone probe and appends it as choice
        /// 0, so the tail follows baseline order without branching. It returns null on an external
        /// stop, a piece with no group, a rotation with no variant, a variant taller than the area
        /// plus Epsilon, or no backbone position. The loop ends only when Remaining is empty, so it
        /// depends on each child holding one fewer remaining piece.
        /// </summary>
        internal AdaptiveBeamState CompleteAdaptiveState(AdaptiveBeamState start, ref AdaptiveBeamLocals locals)
        {
            var state = start;

            while (state.Remaining.Count > 0)
            {
                // Checked before every piece, so a stop request aborts between placements and the
                // partial state is discarded.
                if (locals.externalStop?.Invoke() == true)
                    return null!;

                var source = state.Remaining[0];
                if (!groupByPiece.TryGetValue(source.Piece, out var group))
                    return null!;

                var variant = FindVariant(group, source.RotationDeg);
                // With area height 100, a variant exactly 100 tall passes; a taller one fails once
                // it exceeds the Epsilon slack.
                if (variant == null || variant.LocalBounds.Height > locals.areaHeight + Epsilon)
                    return null!;

                var backbone = BuildShadowBackboneProbe(
                    group,
                    variant,
                    state.Placed,
                    state.CurrentRight,
                    locals.areaHeight,
                    locals.gapMm,
                    locals.boundsProvider);
                if (backbone == null)
                    return null!;

                var option = new AdaptivePieceOption
                {
                    ChoiceIndex = 0,
                    BaselinePlacement = source,
                    Group = group,
                    Variant = variant,
                    Backbone = backbone
                };
                state = CreateAdaptiveBeamChild(state, option, backbone, false, true);
            }

            return state;
        }

        /// <summary>
        /// Rewrites the adaptive part of the summary to report the fixed-order baseline. The length
        /// becomes the fixed-order length with zero gain, every baseline piece counts as placed and
        /// as fallback tail, and the candidate placements become clones of the baseline. Validity
        /// comes from sourceKnownHardValid, not from a new check.
        /// </summary>
        internal void RollbackToFixedOrder(string reason, ref AdaptiveBeamLocals locals)
        {
            locals.summary.NfpLiteAdaptiveLengthMm = locals.summary.NfpLiteAdaptiveFixedOrderLengthMm;
            locals.summary.NfpLiteAdaptiveGainMm = 0;
            locals.summary.NfpLiteAdaptivePieces = baseline.Count;
            locals.summary.NfpLiteAdaptiveComplete = true;
            locals.summary.NfpLiteAdaptiveHardValid = sourceKnownHardValid;
            locals.summary.NfpLiteAdaptiveCandidateAvailable = sourceKnownHardValid;
            locals.summary.NfpLiteAdaptiveRolledBack = false;
            locals.summary.NfpLiteAdaptiveFallbackTailPieces = baseline.Count;
            locals.summary.NfpLiteAdaptiveFallbackCompleted = true;
            locals.summary.NfpLiteAdaptiveNfpSelections =
                locals.summary.NfpLiteBeamBestNfpSelections;
            // Counts the baseline pieces not chosen by NFP, floored at zero. With 12 pieces and 5
            // NFP selections the result is 7; with 15 NFP selections it is 0, not -3.
            locals.summary.NfpLiteAdaptiveBackboneSelections = Math.Max(
                0,
                baseline.Count - locals.summary.NfpLiteAdaptiveNfpSelections);
            // Cleared first so the list holds exactly the baseline clones and no placements from
            // the adaptive attempt.
            locals.summary.NfpLiteAdaptiveCandidatePlacements.Clear();

            foreach (var placement in baseline)
                locals.summary.NfpLiteAdaptiveCandidatePlacements.Add(
                    ClonePlacement(placement, 0, 0));

            // Keeps only the first non-blank reason, so a later call does not overwrite a problem
            // already recorded.
            if (!string.IsNullOrWhiteSpace(reason) &&
                string.IsNullOrWhiteSpace(locals.summary.NfpLiteAdaptiveProblem))
            {
                locals.summary.NfpLiteAdaptiveProblem = reason;
            }
        }

        /// <summary>
        /// Requires both an empty Remaining list and a placed count equal to the baseline count. A
        /// state that emptied Remaining while placing fewer pieces fails the second test.
        /// </summary>
        internal bool IsComplete(AdaptiveBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;

        /// <summary>
        /// Applies the same test as IsComplete.
        /// </summary>
        internal bool IsCompleteAfterRepair(AdaptiveBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;
    }

    /// <summary>
    /// Counterpart of AdaptiveBeamClosure for the rotation beam. It also carries the geometry time
    /// budget, a probe summary whose kernel-check total caps NFP probing, and an NFP cache shared
    /// by every probe in the search.
    /// </summary>
    private sealed class AdaptiveRotationBeamClosure
    {
        public Dictionary<IsoPiece, PieceGroup> groupByPiece = null!;
        public List<ExperimentalKernelPlacement> baseline = null!;
        public bool sourceKnownHardValid;
        /// <summary>
        /// When true, the piece-only fallback copies order deviations, NFP selections and fallback
        /// tail data from the adaptive results. When false, it uses zero order deviations and the
        /// beam-best NFP selections.
        /// </summary>
        public bool adaptiveSourceAvailable;
        public double geometryDeadlineMilliseconds;
        public Summary probeSummary = null!;
        public Dictionary<string, NfpLiteCacheEntry> cache = null!;

        /// <summary>
        /// Uses the same greedy completion as CompleteAdaptiveState, marks each option as not a
        /// rotation alternative, and returns null under the same conditions.
        /// </summary>
        internal AdaptiveRotationBeamState CompleteAdaptiveRotationState(AdaptiveRotationBeamState start, ref AdaptiveRotationBeamLocals locals)
        {
            var state = start;

            while (state.Remaining.Count > 0)
            {
                if (locals.externalStop?.Invoke() == true)
                    return null!;

                var source = state.Remaining[0];
                if (!groupByPiece.TryGetValue(source.Piece, out var group))
                    return null!;

                var variant = FindVariant(group, source.RotationDeg);
                if (variant == null || variant.LocalBounds.Height > locals.areaHeight + Epsilon)
                    return null!;

                var backbone = BuildShadowBackboneProbe(
                    group,
                    variant,
                    state.Placed,
                    state.CurrentRight,
                    locals.areaHeight,
                    locals.gapMm,
                    locals.boundsProvider);
                if (backbone == null)
                    return null!;

                var option = new AdaptiveRotationOption
                {
                    ChoiceIndex = 0,
                    BaselinePlacement = source,
                    Group = group,
                    Variant = variant,
                    Backbone = backbone,
                    IsRotationAlternative = false
                };
                state = CreateAdaptiveRotationBeamChild(
                    state,
                    option,
                    backbone,
                    false,
                    true);
            }

            return state;
        }

        /// <summary>
        /// Makes the summary report the piece-only result. The rotation length becomes the
        /// piece-only length with zero gain and zero rotation deviations, and the candidate list
        /// becomes clones of the baseline.
        /// </summary>
        internal void FallbackToPieceOnly(string reason, ref AdaptiveRotationBeamLocals locals)
        {
            locals.summary.NfpLiteAdaptiveRotationSelectedPieceOnly = true;
            locals.summary.NfpLiteAdaptiveRotationLengthMm =
                locals.summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm;
            locals.summary.NfpLiteAdaptiveRotationGainMm = 0;
            locals.summary.NfpLiteAdaptiveRotationPieces = baseline.Count;
            locals.summary.NfpLiteAdaptiveRotationComplete = true;
            locals.summary.NfpLiteAdaptiveRotationHardValid = sourceKnownHardValid;
            locals.summary.NfpLiteAdaptiveRotationCandidateAvailable = sourceKnownHardValid;
            locals.summary.NfpLiteAdaptiveRotationRolledBack = false;
            locals.summary.NfpLiteAdaptiveRotationDeviations = 0;
            locals.summary.NfpLiteAdaptiveRotationOrderDeviations =
                adaptiveSourceAvailable
                    ? locals.summary.NfpLiteAdaptiveOrderDeviations
                    : 0;
            locals.summary.NfpLiteAdaptiveRotationNfpSelections =
                adaptiveSourceAvailable
                    ? locals.summary.NfpLiteAdaptiveNfpSelections
                    : locals.summary.NfpLiteBeamBestNfpSelections;
            // Floored at zero in the same way as the fixed-order rollback; for example, 10 pieces
            // with 4 NFP selections give 6.
            locals.summary.NfpLiteAdaptiveRotationBackboneSelections = Math.Max(
                0,
                baseline.Count - locals.summary.NfpLiteAdaptiveRotationNfpSelections);
            // Without an adaptive source, the two fallback tail fields keep whatever values they
            // already held.
            if (adaptiveSourceAvailable)
            {
                locals.summary.NfpLiteAdaptiveRotationFallbackTailPieces =
                    locals.summary.NfpLiteAdaptiveFallbackTailPieces;
                locals.summary.NfpLiteAdaptiveRotationFallbackCompleted =
                    locals.summary.NfpLiteAdaptiveFallbackCompleted;
            }
            locals.summary.NfpLiteAdaptiveRotationCandidatePlacements.Clear();

            foreach (var placement in baseline)
                locals.summary.NfpLiteAdaptiveRotationCandidatePlacements.Add(
                    ClonePlacement(placement, 0, 0));

            // As in RollbackToFixedOrder, only the first non-blank reason is recorded.
            if (!string.IsNullOrWhiteSpace(reason) &&
                string.IsNullOrWhiteSpace(locals.summary.NfpLiteAdaptiveRotationProblem))
            {
                locals.summary.NfpLiteAdaptiveRotationProblem = reason;
            }
        }

        /// <summary>
        /// Applies the same completion test as AdaptiveBeamClosure.IsComplete; the after-repair
        /// variant below is identical.
        /// </summary>
        internal bool IsRotationStateComplete(AdaptiveRotationBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;

        internal bool IsRotationStateCompleteAfterRepair(AdaptiveRotationBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;
    }

    /// <summary>
    /// Collects the children of one beam step. childKeys persists across calls, so two options that
    /// lead to the same path signature yield a single child.
    /// </summary>
    private sealed class AdaptiveRotationStepClosure
    {
        public HashSet<string> childKeys = null!;
        public List<AdaptiveRotationBeamState> children = null!;
        /// <summary>
        /// The state that MatchesRotatedSignature compares against.
        /// </summary>
        public AdaptiveRotationBeamState rotated = null!;
        public AdaptiveRotationBeamClosure outerClosure = null!;

        /// <summary>
        /// Adds up to two children for one option. The backbone placement is always tried; the best
        /// NFP probe is tried only when geometry is allowed and budget remains. Each child is added
        /// only if its path signature is new, and counters rise only for added children. A rotation
        /// alternative that adds both children raises the rotation branch count twice.
        /// </summary>
        internal void AddAdaptiveRotationChild(
            AdaptiveRotationOption option,
            bool allowGeometry,
            ref AdaptiveRotationBeamLocals locals,
            ref AdaptiveRotationStateLocals stateLocals)
        {
            var backboneChild = CreateAdaptiveRotationBeamChild(
                stateLocals.state,
                option,
                option.Backbone,
                false,
                false);
            if (childKeys.Add(backboneChild.PathSignature))
            {
                children.Add(backboneChild);
                locals.summary.NfpLiteAdaptiveRotationBackboneBranches++;
                if (option.IsRotationAlternative)
                    locals.summary.NfpLiteAdaptiveRotationBranches++;
            }

            // Skips NFP probing when no piece is placed yet, after the geometry deadline, or once
            // the shared kernel-check total reaches its cap; the backbone child already added
            // still stands.
            if (!allowGeometry ||
                stateLocals.state.Placed.Count <= 0 ||
                locals.watch.Elapsed.TotalMilliseconds >= outerClosure.geometryDeadlineMilliseconds ||
                outerClosure.probeSummary.NfpLiteBeamKernelChecks >= locals.maximumKernelChecks)
            {
                return;
            }

            // Copies the rotation state into the form the probe builder takes. It counts as pure
            // backbone only when both order and rotation deviations are zero.
            var typedState = new ShadowBeamState
            {
                Placed = stateLocals.state.Placed,
                CurrentRight = stateLocals.state.CurrentRight,
                IsPureBackbone =
                    stateLocals.state.OrderDeviations == 0 &&
                    stateLocals.state.RotationDeviations == 0,
                NfpSelections = stateLocals.state.NfpSelections,
                TotalContacts = stateLocals.state.TotalContacts,
                PathSignature = stateLocals.state.PathSignature
            };
            // Picks the probe with the smallest envelope, then the smallest right edge, then the
            // most contacts. For example, of two probes with envelope 500 and right edges 300 and
            // 290, the one at 290 wins.
            var nfpCandidate = BuildShadowBeamNfpProbes(
                    option.Group,
                    option.Variant,
                    typedState,
                    option.Backbone,
                    outerClosure.cache,
                    outerClosure.probeSummary,
                    locals.areaHeight,
                    locals.gapMm,
                    locals.boundsProvider,
                    locals.kernelValidator,
                    locals.watch,
                    outerClosure.geometryDeadlineMilliseconds,
                    locals.maximumAnchorsPerState,
                    locals.maximumKernelChecks,
                    locals.maximumKernelChecksPerStatePiece)
                .OrderBy(p => p.EnvelopeMm)
                .ThenBy(p => p.Bounds.Right)
                .ThenByDescending(p => p.Contacts)
                .FirstOrDefault();
            // No probe survived the limits, so only the backbone child remains.
            if (nfpCandidate == null)
                return;

            var nfpChild = CreateAdaptiveRotationBeamChild(
                stateLocals.state,
                option,
                nfpCandidate,
                true,
                false);
            if (childKeys.Add(nfpChild.PathSignature))
            {
                children.Add(nfpChild);
                locals.summary.NfpLiteAdaptiveRotationNfpBranches++;
                if (option.IsRotationAlternative)
                    locals.summary.NfpLiteAdaptiveRotationBranches++;
            }
        }

        /// <summary>
        /// Uses an ordinal comparison, so signatures must match character for character.
        /// </summary>
        internal bool MatchesRotatedSignature(AdaptiveRotationBeamState s) =>
            string.Equals(
                s.PathSignature,
                rotated.PathSignature,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds a portfolio of at most maximumOrders solutions, each with a distinct placement order.
    /// </summary>
    private sealed class PortfolioSelectionClosure
    {
        public List<CandidateSolution> result = null!;
        public int maximumOrders;
        public HashSet<string> orderSignatures = null!;
        public string preferredSeed = null!;

        internal void AddIfPossible(CandidateSolution? candidate)
        {
            // Once the cap is reached, further candidates are dropped before any signature is
            // built. A duplicate never takes a slot because it is rejected before being added.
            if (candidate == null || result.Count >= maximumOrders)
                return;

            var signature = BuildSolutionOrderSignature(candidate);
            if (orderSignatures.Add(signature))
                result.Add(candidate);
        }

        /// <summary>
        /// True only for a Length-policy solution whose seed name matches the preferred seed
        /// exactly (ordinal comparison).
        /// </summary>
        internal bool IsPreferredLengthSolution(CandidateSolution s) =>
            s.Policy == PlacementPolicy.Length &&
            string.Equals(s.SeedName, preferredSeed, StringComparison.Ordinal);
    }

    private sealed class ContactAnchorSelectionClosure
    {
        public HashSet<IsoPiece> seen = null!;
        public List<RectPlacement> result = null!;
        public double currentRight;
        public Func<RectPlacement, double> byDistanceToCurrentRight = null!;

        /// <summary>
        /// Keeps the first placement seen for each piece and ignores later ones, so input order
        /// decides which anchor survives.
        /// </summary>
        internal void AddIfNewPiece(RectPlacement? item)
        {
            if (item != null && seen.Add(item.Placement.Piece))
                result.Add(item);
        }

        /// <summary>
        /// Measures distance on either side of currentRight: with currentRight 150, right edges of
        /// 120 and 180 both give 30.
        /// </summary>
        internal double DistanceToCurrentRight(RectPlacement p) =>
            Math.Abs(p.Bounds.Right - currentRight);
    }

    private sealed class EliteSignatureMatchClosure
    {
        public string orderSignature = null!;

        internal bool HasSameOrderSignature(EliteGenome e) =>
            string.Equals(e.OrderSignature, orderSignature, StringComparison.Ordinal);
    }

    private sealed class EliteBestDistanceClosure
    {
        public EliteGenome best = null!;
        public Func<EliteGenome, double> byDistanceFromBest = null!;

        /// <summary>
        /// Gives the distance of each genome's order from the best genome's order, for use as a
        /// sort key.
        /// </summary>
        internal double DistanceFromBest(EliteGenome c) =>
            OrderDistance(best.Order, c.Order);
    }

    private sealed class EliteCandidateDistanceClosure
    {
        public EliteGenome candidate = null!;

        /// <summary>
        /// The threshold is inclusive: a genome exactly 0.08 from the candidate counts as distinct.
        /// </summary>
        internal bool IsDistinctFromCandidate(EliteGenome e) =>
            OrderDistance(e.Order, candidate.Order) >= 0.08;
    }

    /// <summary>
    /// Collects x positions as integer multiples of CoordinateQuantumMm, so values within the same
    /// quantum collapse into one set entry.
    /// </summary>
    private sealed class BackboneXCandidatesClosure
    {
        public HashSet<long> quantized = null!;
        public double currentRight;
        public Func<double, double> byDistanceToCurrentRight = null!;

        internal void AddQuantized(double value)
        {
            // Rejects NaN and infinities. The -1e-6 tolerance lets rounding noise just below zero
            // through, and such a value rounds to key 0.
            if (!double.IsFinite(value) || value < -1e-6)
                return;
            // Math.Round sends exact halves to the even integer, so a value exactly midway between
            // two quanta takes the even key.
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double DistanceToCurrentRight(double x) =>
            Math.Abs(x - currentRight);
    }

    private sealed class BackboneYCandidatesClosure
    {
        public double height;
        public double areaHeight;
        public HashSet<long> quantized = null!;
        public double middle;
        public Func<double, double> byDistanceToMiddle = null!;

        internal void AddQuantizedIfFits(double value)
        {
            // Also rejects any y where the piece would stick out above the area. With height 40
            // and area height 100, y 60 fits exactly, while y 60.5 is rejected unless Epsilon is
            // at least 0.5.
            if (!double.IsFinite(value) ||
                value < -1e-6 ||
                value + height > areaHeight + Epsilon)
            {
                return;
            }
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        /// <summary>
        /// Gives the sort key that ranks y positions by how far they lie from middle, in either
        /// direction.
        /// </summary>
        internal double DistanceToMiddle(double y) =>
            Math.Abs(y - middle);
    }

    /// <summary>
    /// Merges probes from several ranked lists into one shortlist keyed by position and rotation,
    /// so a spot reached from different lists is kept only once.
    /// </summary>
    private sealed class DiverseShortlistClosure
    {
        public Dictionary<string, CandidateProbe> selected = null!;
        public PlacementPolicy policy;

        internal void TakeDistinct(IEnumerable<CandidateProbe> source, int count)
        {
            foreach (var probe in source.Take(count))
            {
                // Builds the key from the quantized left and top edges plus the normalized
                // rotation in tenths of a degree. Positions that round to the same quantum and
                // rotations within about 0.05 degree share a key.
                var key = string.Join(
                    ":",
                    Math.Round(probe.Bounds.Left / CoordinateQuantumMm),
                    Math.Round(probe.Bounds.Top / CoordinateQuantumMm),
                    Math.Round(NormalizeRotation(probe.Placement.RotationDeg) * 10));
                // The first probe with a key wins; later ones are skipped even if they score
                // better.
                if (!selected.ContainsKey(key))
                    selected.Add(key, probe);
            }
        }

        /// <summary>
        /// The four score methods return the same value, computed from the closure's policy.
        /// </summary>
        internal double SelectionScoreForTopPicks(CandidateProbe p) =>
            GetSelectionScore(p, policy);

        internal double SelectionScoreForFeatureContacts(CandidateProbe p) =>
            GetSelectionScore(p, policy);

        internal double SelectionScoreForFill(CandidateProbe p) =>
            GetSelectionScore(p, policy);

        internal double SelectionScoreForFinalOrder(CandidateProbe p) =>
            GetSelectionScore(p, policy);
    }

    /// <summary>
    /// Applies the same quantizing and filtering as BackboneXCandidatesClosure, into its own set.
    /// </summary>
    private sealed class AlternateXCandidatesClosure
    {
        public HashSet<long> quantized = null!;
        public double currentRight;
        public Func<double, double> byDistanceToCurrentRight = null!;

        internal void AddQuantized(double value)
        {
            if (!double.IsFinite(value) || value < -1e-6)
                return;
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double DistanceToCurrentRight(double x) =>
            Math.Abs(x - currentRight);
    }

    /// <summary>
    /// Applies the same fit test and quantizing as BackboneYCandidatesClosure, into its own set.
    /// </summary>
    private sealed class AlternateYCandidatesClosure
    {
        public double height;
        public double areaHeight;
        public HashSet<long> quantized = null!;
        public double middle;
        public Func<double, double> byDistanceToMiddle = null!;

        internal void AddQuantizedIfFits(double value)
        {
            if (!double.IsFinite(value) ||
                value < -1e-6 ||
                value + height > areaHeight + Epsilon)
            {
                return;
            }
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double DistanceToMiddle(double y) =>
            Math.Abs(y - middle);
    }
}
