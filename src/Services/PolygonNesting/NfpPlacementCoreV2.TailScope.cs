/*
 * Supports the tail stage of a polygon nesting pass. The small static helpers are one-expression
 * selectors and converters. They test whether a Rect is empty, read its edges, turn quantized
 * offsets into millimetres by dividing by 10, round rotations to four decimals and read fields
 * from tuples, beam states and placements. ControlledPlacementScope holds the state the tail pass
 * shares: the result being built, the lanes, the pieces already placed and the callbacks. Its
 * methods use that state to check the deadline, report live placements, measure used length, pick
 * lanes and accept candidates. TryAcceptAligned first shifts a candidate so its bounds match its
 * prepared bounds, and only then validates the shifted pose against result.Placements, which
 * updates the counters on result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting
{
    internal static partial class NfpPlacementCoreV2
    {
        /// <summary>
        /// HasBounds1 through HasBounds11 all make the same test: true when the Rect is not
        /// Rect.Empty.
        /// </summary>
        private static bool HasBounds1(System.Windows.Rect b) { return !b.IsEmpty; }
        /// <summary>
        /// Each RightOrZero helper returns 0 for an empty Rect instead of reading Right, which WPF
        /// reports as negative infinity on Rect.Empty.
        /// </summary>
        private static double RightOrZero1(System.Windows.Rect b) { return b.IsEmpty ? 0d : b.Right; }
        private static bool HasBounds2(Rect b)
        {
            return !b.IsEmpty;
        }
        /// <summary>
        /// Offsets are keyed in integer tenths. WithOffsetX and WithOffsetY append the decoded
        /// value with floating division, so qx = 125 gives ox = 12.5 and qy = -7 gives oy = -0.7.
        /// </summary>
        private static (long qx, long qy) MakeOffsetKey(long qx, long qy)
        {
            return (qx, qy);
        }
        private static (long qx, long qy, double ox) WithOffsetX((long qx, long qy) a)
        {
            return (a.qx, a.qy, a.qx / 10.0);
        }
        private static (long qx, long qy, double ox, double oy) WithOffsetY((long qx, long qy, double ox) a)
        {
            return (a.qx, a.qy, a.ox, a.qy / 10.0);
        }
        /// <summary>
        /// These three accessors read the five-element offset tuple that extends the decoded
        /// offsets with a predicted right edge.
        /// </summary>
        private static double PredictedRightOf((long qx, long qy, double ox, double oy, double predictedRight) a)
        {
            return a.predictedRight;
        }
        private static double OffsetYOf((long qx, long qy, double ox, double oy, double predictedRight) a)
        {
            return a.oy;
        }
        private static (double, double) OffsetOf((long qx, long qy, double ox, double oy, double predictedRight) a)
        {
            return (a.ox, a.oy);
        }
        private static bool HasBounds3(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double RightOrZero2(System.Windows.Rect b) { return b.IsEmpty ? 0d : b.Right; }
        /// <summary>
        /// The kernel size falls back to the full Bounds when KernelBounds is empty. For example,
        /// an empty kernel and a Bounds width of 40 give 40.
        /// </summary>
        private static double KernelWidth1(PreparedPolygon v) { return (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width; }
        private static double KernelHeight1(PreparedPolygon v) { return (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Height; }
        private static bool HasBounds4(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double RightOrZero3(System.Windows.Rect b) { return b.IsEmpty ? 0d : b.Right; }
        private static double KernelWidth2(PreparedPolygon v) { return (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width; }
        private static double KernelHeight2(PreparedPolygon v) { return (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Height; }
        /// <summary>
        /// These read the (Index, Right) entry tuples, so lambdas can be passed as method groups.
        /// </summary>
        private static double EntryRight1((int Index, double Right) x) { return x.Right; }
        private static int EntryIndex1((int Index, double Right) x) { return x.Index; }
        private static IsoPiece PieceOf1(ExperimentalKernelPlacement p) { return p.Piece; }
        private static string PieceName1(IsoPiece p) { return p.Name; }
        private static bool HasBounds5(System.Windows.Rect b) { return !b.IsEmpty; }
        /// <summary>
        /// Unquantize1 and Unquantize2 use the same tenths scale as WithOffsetX: a key of 35
        /// becomes 3.5.
        /// </summary>
        private static double Unquantize1(long q) { return q / 10.0; }
        private static double IdentityY1(double y) { return y; }
        private static long IdentityKey1(long q) { return q; }
        private static double LeftOf1(System.Windows.Rect b) { return b.Left; }
        private static double RightOf1(System.Windows.Rect b) { return b.Right; }
        /// <summary>
        /// These read Bounds.Right and Bounds.Width with no empty guard, unlike RightOrZero. Only
        /// IndexedHasBounds screens out Rect.Empty.
        /// </summary>
        private static bool IndexedHasBounds((ExperimentalKernelPlacement Placement, int Index, System.Windows.Rect Bounds) x) { return !x.Bounds.IsEmpty; }
        private static double IndexedRight1((ExperimentalKernelPlacement Placement, int Index, System.Windows.Rect Bounds) x) { return x.Bounds.Right; }
        private static double IndexedRight2((ExperimentalKernelPlacement Placement, int Index, System.Windows.Rect Bounds) x) { return x.Bounds.Right; }
        private static double IndexedWidth((ExperimentalKernelPlacement Placement, int Index, System.Windows.Rect Bounds) x) { return x.Bounds.Width; }
        private static double RotationOf(PreparedPolygon v) { return v.RotationDeg; }
        /// <summary>
        /// Rounding to four decimals makes near-equal angles compare equal. For example, 89.99999
        /// and 90.00001 both become 90.0.
        /// </summary>
        private static double RoundRotation(double r) { return Math.Round(r, 4); }
        /// <summary>
        /// Returns the first value of a group keyed by rounded rotation, keeping one representative
        /// per key.
        /// </summary>
        private static double FirstOfGroup(IGrouping<double, double> g) { return g.First(); }
        private static double IdentityRotation(double r) { return r; }
        private static bool HasBounds6(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double Unquantize2(long q) { return q / 10.0; }
        private static double IdentityY2(double y) { return y; }
        private static long IdentityKey2(long q) { return q; }
        private static double LeftOf2(System.Windows.Rect b) { return b.Left; }
        private static double RightOf2(System.Windows.Rect b) { return b.Right; }
        /// <summary>
        /// These are the same selectors as the indexed ones, for (Placement, Bounds) pairs without
        /// an index.
        /// </summary>
        private static bool PlacedHasBounds((ExperimentalKernelPlacement Placement, System.Windows.Rect Bounds) x) { return !x.Bounds.IsEmpty; }
        private static double PlacedRight1((ExperimentalKernelPlacement Placement, System.Windows.Rect Bounds) x) { return x.Bounds.Right; }
        private static double PlacedRight2((ExperimentalKernelPlacement Placement, System.Windows.Rect Bounds) x) { return x.Bounds.Right; }
        private static double PlacedWidth((ExperimentalKernelPlacement Placement, System.Windows.Rect Bounds) x) { return x.Bounds.Width; }
        /// <summary>
        /// These are per-name counters. FormatCount writes a pair as "name:count", so key A with
        /// value 3 gives "A:3".
        /// </summary>
        private static int CountOf1(KeyValuePair<string, int> kv) { return kv.Value; }
        private static string KeyOf1(KeyValuePair<string, int> kv) { return kv.Key; }
        private static string KeyOf2(KeyValuePair<string, int> kv) { return kv.Key; }
        private static int CountOf2(KeyValuePair<string, int> kv) { return kv.Value; }
        private static string FormatCount(KeyValuePair<string, int> kv) { return kv.Key + ":" + kv.Value; }
        private static double PlacedRight3((ExperimentalKernelPlacement Placement, System.Windows.Rect Bounds) x) { return x.Bounds.Right; }
        /// <summary>
        /// A null piece name becomes the empty string, so IsNonEmptyName can call Length without a
        /// null check.
        /// </summary>
        private static string PlacedName((ExperimentalKernelPlacement Placement, System.Windows.Rect Bounds) x) { return x.Placement.Piece.Name ?? string.Empty; }
        private static bool IsNonEmptyName(string name) { return name.Length > 0; }
        private static bool HasBounds7(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double RightOf3(System.Windows.Rect b) { return b.Right; }
        private static bool HasBounds8(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double RightOrZero4(System.Windows.Rect b) { return b.IsEmpty ? 0d : b.Right; }
        private static double EntryRight2((int Index, double Right) item) { return item.Right; }
        private static int EntryIndex2((int Index, double Right) item) { return item.Index; }
        /// <summary>
        /// Pairs a placement's piece with a caller-supplied index. The two accessors below read the
        /// pair back.
        /// </summary>
        private static (IsoPiece Piece, int Index) PieceWithIndex(ExperimentalKernelPlacement placement, int index) { return (placement.Piece, index); }
        private static IsoPiece IndexedPieceOf((IsoPiece Piece, int Index) item) { return item.Piece; }
        private static int IndexedPieceIndex((IsoPiece Piece, int Index) item) { return item.Index; }
        private static IsoPiece PieceOf2(ExperimentalKernelPlacement placement) { return placement.Piece; }
        private static bool HasBounds9(System.Windows.Rect bounds) { return !bounds.IsEmpty; }
        private static double RightOrZero5(System.Windows.Rect bounds) { return bounds.IsEmpty ? 0d : bounds.Right; }
        private static string PieceName2(IsoPiece piece) { return piece.Name; }
        /// <summary>
        /// HasRemaining and IsComplete are exact complements on Remaining.Count.
        /// </summary>
        private static int RemainingCount(RightSuffixBeamState state) { return state.Remaining.Count; }
        private static double StateScore1(RightSuffixBeamState state) { return state.Score; }
        /// <summary>
        /// Keeps the first beam state in each group sharing a string key.
        /// </summary>
        private static RightSuffixBeamState FirstStateOfGroup(IGrouping<string, RightSuffixBeamState> group) { return group.First(); }
        private static bool HasRemaining(RightSuffixBeamState state) { return state.Remaining.Count > 0; }
        private static bool IsComplete(RightSuffixBeamState state) { return state.Remaining.Count == 0; }
        private static double StateScore2(RightSuffixBeamState state) { return state.Score; }
        private static string PieceName3(IsoPiece piece) { return piece.Name; }
        private static bool HasBounds10(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double TopOf1(System.Windows.Rect b) { return b.Top; }
        private static double BottomOf1(System.Windows.Rect b) { return b.Bottom; }
        private static double LeftOf3(System.Windows.Rect b) { return b.Left; }
        private static double RightOf4(System.Windows.Rect b) { return b.Right; }
        private static double TopOf2(System.Windows.Rect b) { return b.Top; }
        private static double BottomOf2(System.Windows.Rect b) { return b.Bottom; }
        /// <summary>
        /// These are selectors over (Score, Top, Right) candidate tuples; the Candidate and Result
        /// accessors are identical.
        /// </summary>
        private static double CandidateScore1((double Score, double Top, double Right) c) { return c.Score; }
        private static double CandidateTop1((double Score, double Top, double Right) c) { return c.Top; }
        private static double CandidateScore2((double Score, double Top, double Right) c) { return c.Score; }
        private static double CandidateTop2((double Score, double Top, double Right) c) { return c.Top; }
        private static double ResultRight((double Score, double Top, double Right) r) { return r.Right; }
        private static double ResultScore((double Score, double Top, double Right) r) { return r.Score; }
        private static double ResultTop1((double Score, double Top, double Right) r) { return r.Top; }
        private static double ResultTop2((double Score, double Top, double Right) a) { return a.Top; }
        private static string PlacementName(ExperimentalKernelPlacement m) { return m.Piece.Name; }
        private static string GroupName((IsoPiece Piece, List<PreparedPolygon> Variants) g) { return g.Piece.Name; }
        private static bool HasBounds11(System.Windows.Rect b) { return !b.IsEmpty; }
        private static double RightOf5(System.Windows.Rect b) { return b.Right; }
        private static double LeftOf4(System.Windows.Rect b) { return b.Left; }
        private static double BottomOf3(System.Windows.Rect b) { return b.Bottom; }
        private static double TopOf3(System.Windows.Rect b) { return b.Top; }
        private static double RightOf6(System.Windows.Rect b) { return b.Right; }

        private sealed partial class ControlledPlacementScope
        {
            /// <summary>
            /// Holds the state that one controlled tail placement run shares. shouldStop is polled
            /// by CheckTailDeadline.
            /// </summary>
            public Func<bool> shouldStop;
            /// <summary>
            /// Set only by CheckTailDeadline and never cleared here, so it stays true once the
            /// deadline has been seen.
            /// </summary>
            public bool tailDeadlineReached;
            /// <summary>
            /// Optional observer of live placements. NotifyLivePlacement skips it when null.
            /// </summary>
            public Action<ExperimentalKernelPlacement, int, int>? livePlacementApplied;
            /// <summary>
            /// Collects the accepted placements and the counters KernelChecks, KernelRejects and
            /// TailBoundsNormalizedPlacements.
            /// </summary>
            public NfpCoreV2ControlledPlacementSummary result;
            /// <summary>
            /// Maps a placement to its world-space bounds. Validation, alignment and used length
            /// all depend on it.
            /// </summary>
            public Func<ExperimentalKernelPlacement, System.Windows.Rect> boundsProvider;
            /// <summary>
            /// Pieces missing from this map rank int.MaxValue, so they sort after every ranked
            /// piece.
            /// </summary>
            public Dictionary<IsoPiece, int> preferredRanks;
            public HashSet<IsoPiece> placedPieces;
            /// <summary>
            /// Null means no restriction: every unplaced group counts as pending.
            /// </summary>
            public HashSet<IsoPiece>? restrictedSet;
            public HashSet<IsoPiece> strictSeedEjectedPieces;
            /// <summary>
            /// Each piece with its prepared variants. FindVariant matches entries by reference, not
            /// by Equals.
            /// </summary>
            public List<(IsoPiece Piece, List<PreparedPolygon> Variants)> groups;
            /// <summary>
            /// Read together with laneWidth by index. FindLaneIndex assumes laneWidth has at least
            /// laneX.Count entries.
            /// </summary>
            public List<double> laneX;
            public List<double> laneWidth;
            /// <summary>
            /// The vertical limit for placements, checked with a 0.25 tolerance in
            /// IsPlacementValid.
            /// </summary>
            public double areaHeight;
            public Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator;
            /// <summary>
            /// Diagnostic strings from AlignToPreparedBounds, capped at 12 entries.
            /// </summary>
            public List<string> patch651BoundsNormalizationTrace;
            public List<double> laneNextY;
            public List<List<ExperimentalKernelPlacement>> laneMembers;
            public double gapMm;
            public List<(IsoPiece Piece, List<PreparedPolygon> Variants)> missing;
            public int laneOpenNfpCandidates;
            public int laneOpenNfpValidCandidates;
            public int frontierPairReflowTests;

            /// <summary>
            /// Returns the current shouldStop answer and latches tailDeadlineReached the first time
            /// it is true.
            /// </summary>
            internal bool CheckTailDeadline()
            {
                if (!shouldStop())
                {
                    return false;
                }

                tailDeadlineReached = true;
                return true;
            }

            /// <summary>
            /// Skips a null placement or a placement with no piece. It reports Placements.Count as
            /// it stands at call time, together with RequestedPieces.
            /// </summary>
            internal void NotifyLivePlacement(ExperimentalKernelPlacement placement)
            {
                if (livePlacementApplied == null || placement?.Piece == null)
                {
                    return;
                }
                try
                {
                    livePlacementApplied(
                        placement,
                        result.Placements.Count,
                        result.RequestedPieces);
                }
                catch (Exception)
                {
                    // UI streaming must never destabilize the placement thread.
                }
            }

            /// <summary>
            /// Measures from the smaller of 0 and the leftmost left edge to the rightmost right
            /// edge. Lefts 5 and 20 with rights 30 and 80 give 80; a piece starting at -3 makes it
            /// 83.
            /// </summary>
            internal double ComputeUsedLength()
            {
                if (result.Placements.Count == 0 || boundsProvider == null)
                {
                    return 0.0;
                }

                // Empty bounds are dropped, so unmeasurable placements do not add infinities to
                // Min and Max.
                var bounds = result.Placements
                    .Select(boundsProvider)
                    .Where(b => !b.IsEmpty)
                    .ToList();
                if (bounds.Count == 0)
                {
                    return 0.0;
                }

                double minX = bounds.Min(b => b.Left);
                double maxX = bounds.Max(b => b.Right);
                return Math.Max(0.0, maxX - Math.Min(0.0, minX));
            }

            internal int PreferredRank(IsoPiece piece)
            {
                return preferredRanks.TryGetValue(piece, out int rank)
                    ? rank
                    : int.MaxValue;
            }

            /// <summary>
            /// A group is pending when its piece is unplaced and it is allowed. It is allowed when
            /// there is no restriction, when it is in restrictedSet, or when it was ejected from a
            /// strict seed. An ejected piece passes even outside restrictedSet.
            /// </summary>
            internal bool IsPendingGroup((IsoPiece Piece, List<PreparedPolygon> Variants) g)
            {
                return !placedPieces.Contains(g.Piece) && (restrictedSet == null || restrictedSet.Contains(g.Piece) || strictSeedEjectedPieces.Contains(g.Piece));
            }

            internal int GroupRank((IsoPiece Piece, List<PreparedPolygon> Variants) g)
            {
                return PreferredRank(g.Piece);
            }

            internal PreparedPolygon FindVariant(ExperimentalKernelPlacement placement)
            {
                // FirstOrDefault on a list of value tuples returns the default tuple when nothing
                // matches. Its Variants is null, which the check below detects.
                var group = groups.FirstOrDefault(g => ReferenceEquals(g.Piece, placement.Piece));
                if (group.Variants == null)
                {
                    return null;
                }
                // Picks the variant whose rounded rotation is closest to the placement's. With
                // variants at 0, 90 and 180 and a placement at 92, the differences are 92, 2 and
                // 88, so 90 wins. The difference is a plain absolute value: 359 and 0 count as 359
                // apart. On a tie, the earlier variant stays first because OrderBy is stable.
                return (from v in @group.Variants
                        orderby Math.Abs(NfpPlacementCoreV2.RoundRotation(v.RotationDeg) - NfpPlacementCoreV2.RoundRotation(placement.RotationDeg))
                        select v).FirstOrDefault();
            }

            /// <summary>
            /// Chooses the lane with the largest horizontal overlap. A negative overlap is a gap,
            /// so the nearest non-overlapping lane scores highest. Example: lane 0 spans 0..100 and
            /// lane 1 spans 110..210. Bounds 90..130 overlap lane 0 by 10 and lane 1 by 20, so lane
            /// 1 is chosen.
            /// </summary>
            internal int FindLaneIndex(System.Windows.Rect bounds)
            {
                if (laneX.Count == 0)
                {
                    return -1;
                }

                int best = -1;
                double bestOverlap = double.NegativeInfinity;
                double bestOutside = double.PositiveInfinity;
                for (int i = 0; i < laneX.Count; i++)
                {
                    double left = laneX[i];
                    // A negative lane width is clamped to 0, so the lane collapses to its left
                    // edge.
                    double right = laneX[i] + Math.Max(0.0, laneWidth[i]);
                    double overlap =
                        Math.Min(bounds.Right, right) -
                        Math.Max(bounds.Left, left);
                    // For a lane with no overlap, this is the smaller of two distances: the
                    // bounds' right edge to the lane's left, or the bounds' left edge to the
                    // lane's right.
                    double outside = overlap >= 0.0
                        ? 0.0
                        : Math.Min(
                            Math.Abs(bounds.Right - left),
                            Math.Abs(bounds.Left - right));
                    // Overlaps within 1e-6 count as equal, and then the smaller outside distance
                    // wins. For empty bounds the overlap is negative infinity and never wins, so
                    // -1 is returned even when lanes exist.
                    if (overlap > bestOverlap + 1e-6 ||
                        (Math.Abs(overlap - bestOverlap) <= 1e-6 && outside < bestOutside - 1e-6))
                    {
                        best = i;
                        bestOverlap = overlap;
                        bestOutside = outside;
                    }
                }
                return best;
            }

            /// <summary>
            /// cb is set from boundsProvider before any check, so callers get the bounds even when
            /// the candidate is rejected. The vertical test allows 0.25 plus 1e-6 outside
            /// 0..areaHeight. No horizontal check is made here.
            /// </summary>
            internal bool IsPlacementValid(
                ExperimentalKernelPlacement candidate,
                IReadOnlyList<ExperimentalKernelPlacement> existingPlacements,
                out System.Windows.Rect cb)
            {
                cb = boundsProvider(candidate);
                if (cb.IsEmpty ||
                    cb.Top < -0.250001 ||
                    cb.Bottom > areaHeight + 0.250001)
                {
                    return false;
                }
                // The validator is called in both directions: first the candidate against every
                // existing placement, then each existing placement against the candidate alone.
                // Each call adds one to KernelChecks, and the first invalid result adds one to
                // KernelRejects and stops. With 3 existing placements that all pass, that makes 4
                // checks.
                if (kernelValidator != null)
                {
                    result.KernelChecks++;
                    if (kernelValidator(candidate, existingPlacements).IsInvalid)
                    {
                        result.KernelRejects++;
                        return false;
                    }
                    // The single-element list is built once and reused for every reverse check.
                    var one = new List<ExperimentalKernelPlacement> { candidate };
                    foreach (var old in existingPlacements)
                    {
                        result.KernelChecks++;
                        if (kernelValidator(old, one).IsInvalid)
                        {
                            result.KernelRejects++;
                            return false;
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Validates against everything already accepted into the result.
            /// </summary>
            internal bool IsValidAgainstPlaced(ExperimentalKernelPlacement candidate, out System.Windows.Rect cb)
            {
                return IsPlacementValid(candidate, result.Placements, out cb);
            }

            /// <summary>
            /// The expected top-left corner is the pose offset plus the prepared bounds' corner.
            /// The pose is shifted by the difference from the actual corner. Example: offset
            /// (100,20) and prepared corner (-5,2) expect (95,22). If the provider reports
            /// (95.4,22), adjustX is -0.4 and the new OffsetX is 99.6.
            /// </summary>
            internal bool AlignToPreparedBounds(
                ExperimentalKernelPlacement candidate,
                System.Windows.Rect preparedBounds,
                out ExperimentalKernelPlacement aligned,
                out System.Windows.Rect alignedBounds)
            {
                aligned = candidate;
                alignedBounds = boundsProvider(candidate);
                // With no prepared bounds the candidate passes through unchanged. The method fails
                // only if its own bounds are empty.
                if (preparedBounds.IsEmpty || alignedBounds.IsEmpty)
                {
                    return !alignedBounds.IsEmpty;
                }
                double exactLeft = candidate.OffsetX + preparedBounds.Left;
                double exactTop = candidate.OffsetY + preparedBounds.Top;
                double adjustX = exactLeft - alignedBounds.Left;
                double adjustY = exactTop - alignedBounds.Top;
                // Shifts of 0.001 or less are ignored, and the original candidate is kept.
                if (Math.Abs(adjustX) <= 0.001 && Math.Abs(adjustY) <= 0.001)
                {
                    return true;
                }
                // The new placement sets only Piece, the two offsets and RotationDeg, copied or
                // adjusted from the candidate.
                var normalized = new ExperimentalKernelPlacement
                {
                    Piece = candidate.Piece,
                    OffsetX = candidate.OffsetX + adjustX,
                    OffsetY = candidate.OffsetY + adjustY,
                    RotationDeg = candidate.RotationDeg
                };
                var normalizedBounds = boundsProvider(normalized);
                if (normalizedBounds.IsEmpty)
                {
                    return false;
                }
                // Records raw, prepared, pose, delta and final coordinates for at most the first
                // 12 adjusted placements of the run.
                if (patch651BoundsNormalizationTrace.Count < 12)
                {
                    patch651BoundsNormalizationTrace.Add(
                        $"{candidate.Piece?.Name ?? "?"}:" +
                        $"raw=({alignedBounds.Left:0.###},{alignedBounds.Top:0.###})," +
                        $"prep=({preparedBounds.Left:0.###},{preparedBounds.Top:0.###})," +
                        $"pose=({candidate.OffsetX:0.###},{candidate.OffsetY:0.###})," +
                        $"d=({adjustX:0.###},{adjustY:0.###})," +
                        $"final=({normalizedBounds.Left:0.###},{normalizedBounds.Top:0.###})");
                }
                // Counts only placements that actually needed a shift larger than the tolerance.
                result.TailBoundsNormalizedPlacements++;
                aligned = normalized;
                alignedBounds = normalizedBounds;
                return true;
            }

            /// <summary>
            /// Alignment must run before validation so that the shifted pose is the one checked.
            /// When validation fails, accepted still holds the aligned placement and cb holds its
            /// bounds.
            /// </summary>
            internal bool TryAcceptAligned(
                ExperimentalKernelPlacement candidate,
                System.Windows.Rect preparedBounds,
                out ExperimentalKernelPlacement accepted,
                out System.Windows.Rect cb)
            {
                if (!AlignToPreparedBounds(candidate, preparedBounds, out accepted, out cb))
                {
                    return false;
                }
                return IsValidAgainstPlaced(accepted, out cb);
            }
        }
    }
}
