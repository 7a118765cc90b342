using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    private enum PlacementPolicy
    {
        Length,
        Contact,
        Interlock,
        Bottom
    }

    [StructLayout(LayoutKind.Auto)]
    private struct xb
    {
        public List<CandidateSolution> result;
        public int maximumHardValidations;
        public HashSet<string> signatures;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct xk
    {
        public Func<bool>? externalStop;
        public double areaHeight;
        public double gapMm;
        public Func<ExperimentalKernelPlacement, Rect> boundsProvider;
        public Summary summary;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct xo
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

    [StructLayout(LayoutKind.Auto)]
    private struct xr
    {
        public AdaptiveRotationBeamState state;
    }

    private sealed partial class xl
    {
        public Dictionary<IsoPiece, PieceGroup> groupByPiece = null!;
        public List<ExperimentalKernelPlacement> baseline = null!;
        public bool sourceKnownHardValid;

        internal AdaptiveBeamState ihb(AdaptiveBeamState start, ref xk a)
        {
            var state = start;

            while (state.Remaining.Count > 0)
            {
                if (a.externalStop?.Invoke() == true)
                    return null!;

                var source = state.Remaining[0];
                if (!groupByPiece.TryGetValue(source.Piece, out var group))
                    return null!;

                var variant = FindVariant(group, source.RotationDeg);
                if (variant == null || variant.LocalBounds.Height > a.areaHeight + Epsilon)
                    return null!;

                var backbone = BuildShadowBackboneProbe(
                    group,
                    variant,
                    state.Placed,
                    state.CurrentRight,
                    a.areaHeight,
                    a.gapMm,
                    a.boundsProvider);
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

        internal void ihc(string reason, ref xk a)
        {
            a.summary.NfpLiteAdaptiveLengthMm = a.summary.NfpLiteAdaptiveFixedOrderLengthMm;
            a.summary.NfpLiteAdaptiveGainMm = 0;
            a.summary.NfpLiteAdaptivePieces = baseline.Count;
            a.summary.NfpLiteAdaptiveComplete = true;
            a.summary.NfpLiteAdaptiveHardValid = sourceKnownHardValid;
            a.summary.NfpLiteAdaptiveCandidateAvailable = sourceKnownHardValid;
            a.summary.NfpLiteAdaptiveRolledBack = false;
            a.summary.NfpLiteAdaptiveFallbackTailPieces = baseline.Count;
            a.summary.NfpLiteAdaptiveFallbackCompleted = true;
            a.summary.NfpLiteAdaptiveNfpSelections =
                a.summary.NfpLiteBeamBestNfpSelections;
            a.summary.NfpLiteAdaptiveBackboneSelections = Math.Max(
                0,
                baseline.Count - a.summary.NfpLiteAdaptiveNfpSelections);
            a.summary.NfpLiteAdaptiveCandidatePlacements.Clear();

            foreach (var placement in baseline)
                a.summary.NfpLiteAdaptiveCandidatePlacements.Add(
                    ClonePlacement(placement, 0, 0));

            if (!string.IsNullOrWhiteSpace(reason) &&
                string.IsNullOrWhiteSpace(a.summary.NfpLiteAdaptiveProblem))
            {
                a.summary.NfpLiteAdaptiveProblem = reason;
            }
        }

        internal bool ihd(AdaptiveBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;

        internal bool ihe(AdaptiveBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;
    }

    private sealed class xp
    {
        public Dictionary<IsoPiece, PieceGroup> groupByPiece = null!;
        public List<ExperimentalKernelPlacement> baseline = null!;
        public bool sourceKnownHardValid;
        public bool adaptiveSourceAvailable;
        public double geometryDeadlineMilliseconds;
        public Summary probeSummary = null!;
        public Dictionary<string, NfpLiteCacheEntry> cache = null!;

        internal AdaptiveRotationBeamState ihh(AdaptiveRotationBeamState start, ref xo a)
        {
            var state = start;

            while (state.Remaining.Count > 0)
            {
                if (a.externalStop?.Invoke() == true)
                    return null!;

                var source = state.Remaining[0];
                if (!groupByPiece.TryGetValue(source.Piece, out var group))
                    return null!;

                var variant = FindVariant(group, source.RotationDeg);
                if (variant == null || variant.LocalBounds.Height > a.areaHeight + Epsilon)
                    return null!;

                var backbone = BuildShadowBackboneProbe(
                    group,
                    variant,
                    state.Placed,
                    state.CurrentRight,
                    a.areaHeight,
                    a.gapMm,
                    a.boundsProvider);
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

        internal void ihi(string reason, ref xo a)
        {
            a.summary.NfpLiteAdaptiveRotationSelectedPieceOnly = true;
            a.summary.NfpLiteAdaptiveRotationLengthMm =
                a.summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm;
            a.summary.NfpLiteAdaptiveRotationGainMm = 0;
            a.summary.NfpLiteAdaptiveRotationPieces = baseline.Count;
            a.summary.NfpLiteAdaptiveRotationComplete = true;
            a.summary.NfpLiteAdaptiveRotationHardValid = sourceKnownHardValid;
            a.summary.NfpLiteAdaptiveRotationCandidateAvailable = sourceKnownHardValid;
            a.summary.NfpLiteAdaptiveRotationRolledBack = false;
            a.summary.NfpLiteAdaptiveRotationDeviations = 0;
            a.summary.NfpLiteAdaptiveRotationOrderDeviations =
                adaptiveSourceAvailable
                    ? a.summary.NfpLiteAdaptiveOrderDeviations
                    : 0;
            a.summary.NfpLiteAdaptiveRotationNfpSelections =
                adaptiveSourceAvailable
                    ? a.summary.NfpLiteAdaptiveNfpSelections
                    : a.summary.NfpLiteBeamBestNfpSelections;
            a.summary.NfpLiteAdaptiveRotationBackboneSelections = Math.Max(
                0,
                baseline.Count - a.summary.NfpLiteAdaptiveRotationNfpSelections);
            if (adaptiveSourceAvailable)
            {
                a.summary.NfpLiteAdaptiveRotationFallbackTailPieces =
                    a.summary.NfpLiteAdaptiveFallbackTailPieces;
                a.summary.NfpLiteAdaptiveRotationFallbackCompleted =
                    a.summary.NfpLiteAdaptiveFallbackCompleted;
            }
            a.summary.NfpLiteAdaptiveRotationCandidatePlacements.Clear();

            foreach (var placement in baseline)
                a.summary.NfpLiteAdaptiveRotationCandidatePlacements.Add(
                    ClonePlacement(placement, 0, 0));

            if (!string.IsNullOrWhiteSpace(reason) &&
                string.IsNullOrWhiteSpace(a.summary.NfpLiteAdaptiveRotationProblem))
            {
                a.summary.NfpLiteAdaptiveRotationProblem = reason;
            }
        }

        internal bool ihj(AdaptiveRotationBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;

        internal bool ihk(AdaptiveRotationBeamState s) =>
            s.Remaining.Count == 0 && s.Placed.Count == baseline.Count;
    }

    private sealed class xq
    {
        public HashSet<string> childKeys = null!;
        public List<AdaptiveRotationBeamState> children = null!;
        public AdaptiveRotationBeamState rotated = null!;
        public xp ihl = null!;

        internal void ihm(
            AdaptiveRotationOption option,
            bool allowGeometry,
            ref xo a,
            ref xr b)
        {
            var backboneChild = CreateAdaptiveRotationBeamChild(
                b.state,
                option,
                option.Backbone,
                false,
                false);
            if (childKeys.Add(backboneChild.PathSignature))
            {
                children.Add(backboneChild);
                a.summary.NfpLiteAdaptiveRotationBackboneBranches++;
                if (option.IsRotationAlternative)
                    a.summary.NfpLiteAdaptiveRotationBranches++;
            }

            if (!allowGeometry ||
                b.state.Placed.Count <= 0 ||
                a.watch.Elapsed.TotalMilliseconds >= ihl.geometryDeadlineMilliseconds ||
                ihl.probeSummary.NfpLiteBeamKernelChecks >= a.maximumKernelChecks)
            {
                return;
            }

            var typedState = new ShadowBeamState
            {
                Placed = b.state.Placed,
                CurrentRight = b.state.CurrentRight,
                IsPureBackbone =
                    b.state.OrderDeviations == 0 &&
                    b.state.RotationDeviations == 0,
                NfpSelections = b.state.NfpSelections,
                TotalContacts = b.state.TotalContacts,
                PathSignature = b.state.PathSignature
            };
            var nfpCandidate = BuildShadowBeamNfpProbes(
                    option.Group,
                    option.Variant,
                    typedState,
                    option.Backbone,
                    ihl.cache,
                    ihl.probeSummary,
                    a.areaHeight,
                    a.gapMm,
                    a.boundsProvider,
                    a.kernelValidator,
                    a.watch,
                    ihl.geometryDeadlineMilliseconds,
                    a.maximumAnchorsPerState,
                    a.maximumKernelChecks,
                    a.maximumKernelChecksPerStatePiece)
                .OrderBy(p => p.EnvelopeMm)
                .ThenBy(p => p.Bounds.Right)
                .ThenByDescending(p => p.Contacts)
                .FirstOrDefault();
            if (nfpCandidate == null)
                return;

            var nfpChild = CreateAdaptiveRotationBeamChild(
                b.state,
                option,
                nfpCandidate,
                true,
                false);
            if (childKeys.Add(nfpChild.PathSignature))
            {
                children.Add(nfpChild);
                a.summary.NfpLiteAdaptiveRotationNfpBranches++;
                if (option.IsRotationAlternative)
                    a.summary.NfpLiteAdaptiveRotationBranches++;
            }
        }

        internal bool ihn(AdaptiveRotationBeamState s) =>
            string.Equals(
                s.PathSignature,
                rotated.PathSignature,
                StringComparison.Ordinal);
    }

    private sealed class xv
    {
        public List<CandidateSolution> result = null!;
        public int maximumOrders;
        public HashSet<string> orderSignatures = null!;
        public string preferredSeed = null!;

        internal void ihr(CandidateSolution? candidate)
        {
            if (candidate == null || result.Count >= maximumOrders)
                return;

            var signature = BuildSolutionOrderSignature(candidate);
            if (orderSignatures.Add(signature))
                result.Add(candidate);
        }

        internal bool ihs(CandidateSolution s) =>
            s.Policy == PlacementPolicy.Length &&
            string.Equals(s.SeedName, preferredSeed, StringComparison.Ordinal);
    }

    private sealed class xy
    {
        public HashSet<IsoPiece> seen = null!;
        public List<RectPlacement> result = null!;
        public double currentRight;
        public Func<RectPlacement, double> ihw = null!;

        internal void ihx(RectPlacement? item)
        {
            if (item != null && seen.Add(item.Placement.Piece))
                result.Add(item);
        }

        internal double ihy(RectPlacement p) =>
            Math.Abs(p.Bounds.Right - currentRight);
    }

    private sealed class yb
    {
        public string orderSignature = null!;

        internal bool iia(EliteGenome e) =>
            string.Equals(e.OrderSignature, orderSignature, StringComparison.Ordinal);
    }

    private sealed class yc
    {
        public EliteGenome best = null!;
        public Func<EliteGenome, double> iib = null!;

        internal double iic(EliteGenome c) =>
            OrderDistance(best.Order, c.Order);
    }

    private sealed class yd
    {
        public EliteGenome candidate = null!;

        internal bool iid(EliteGenome e) =>
            OrderDistance(e.Order, candidate.Order) >= 0.08;
    }

    private sealed class yk
    {
        public HashSet<long> quantized = null!;
        public double currentRight;
        public Func<double, double> iil = null!;

        internal void iim(double value)
        {
            if (!double.IsFinite(value) || value < -1e-6)
                return;
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double iin(double x) =>
            Math.Abs(x - currentRight);
    }

    private sealed class yl
    {
        public double height;
        public double areaHeight;
        public HashSet<long> quantized = null!;
        public double middle;
        public Func<double, double> iio = null!;

        internal void iip(double value)
        {
            if (!double.IsFinite(value) ||
                value < -1e-6 ||
                value + height > areaHeight + Epsilon)
            {
                return;
            }
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double iiq(double y) =>
            Math.Abs(y - middle);
    }

    private sealed class yo
    {
        public Dictionary<string, CandidateProbe> selected = null!;
        public PlacementPolicy policy;

        internal void iit(IEnumerable<CandidateProbe> source, int count)
        {
            foreach (var probe in source.Take(count))
            {
                var key = string.Join(
                    ":",
                    Math.Round(probe.Bounds.Left / CoordinateQuantumMm),
                    Math.Round(probe.Bounds.Top / CoordinateQuantumMm),
                    Math.Round(NormalizeRotation(probe.Placement.RotationDeg) * 10));
                if (!selected.ContainsKey(key))
                    selected.Add(key, probe);
            }
        }

        internal double iiu(CandidateProbe p) =>
            GetSelectionScore(p, policy);

        internal double iiv(CandidateProbe p) =>
            GetSelectionScore(p, policy);

        internal double iiw(CandidateProbe p) =>
            GetSelectionScore(p, policy);

        internal double iix(CandidateProbe p) =>
            GetSelectionScore(p, policy);
    }

    private sealed class yp
    {
        public HashSet<long> quantized = null!;
        public double currentRight;
        public Func<double, double> iiy = null!;

        internal void iiz(double value)
        {
            if (!double.IsFinite(value) || value < -1e-6)
                return;
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double ija(double x) =>
            Math.Abs(x - currentRight);
    }

    private sealed class yq
    {
        public double height;
        public double areaHeight;
        public HashSet<long> quantized = null!;
        public double middle;
        public Func<double, double> ijb = null!;

        internal void ijc(double value)
        {
            if (!double.IsFinite(value) ||
                value < -1e-6 ||
                value + height > areaHeight + Epsilon)
            {
                return;
            }
            quantized.Add((long)Math.Round(value / CoordinateQuantumMm));
        }

        internal double ijd(double y) =>
            Math.Abs(y - middle);
    }
}
