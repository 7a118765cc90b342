/*
 * Searches for positions for pieces not yet laid out, inside the span already covered by placed
 * pieces, and keeps the shared state and counters those searches use. FastGuidedBudgetScope
 * combines a local stopwatch with the run's completion clock into one stop test.
 * SafeDeadlineAppendScope holds the placed list, each piece's prepared variants and a bounds
 * cache. TryInternalFill and TryGapFirst build grids of x and y offsets from the envelope edges
 * and the bounds of placed pieces, check each offset through IsCandidateValid, and return the
 * lowest-scoring placement. Neither search adds its result to placed, so a caller that accepts it
 * must append it there and may then report it through ReportLivePlacement.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Stop test for a time-boxed phase; both fields must be assigned before ShouldStop is called,
    /// since it dereferences them.
    /// </summary>
    private sealed class FastGuidedBudgetScope
    {
        public Stopwatch fastGuidedWatch;

        public ExperimentalOpenSourceNestingEngine.RunBudgetScope run;

        internal bool ShouldStop()
        {
            // Overtime is signalled to the run on every call, before the budget comparison, so a
            // caller polling in a loop triggers it once per poll.
            this.run.NotifyOvertimeStarted();
            // True when the local stopwatch has reached run.fastGuidedBudgetSeconds or the run's
            // completion deadline has passed, whichever comes first; a budget of 0 makes it true
            // at once.
            return this.fastGuidedWatch.Elapsed.TotalSeconds >= this.run.fastGuidedBudgetSeconds || this.run.IsCompletionTimeUp();
        }
    }

    private sealed partial class SafeDeadlineAppendScope
    {
        /// <summary>
        /// Pieces already in the layout; IsNotPlaced reads it, so it must be kept in step with
        /// placed.
        /// </summary>
        public HashSet<IsoPiece> placedPieces;

        /// <summary>
        /// Prepared orientation variants per piece; MeasurePiece, MeasurePieceArea and
        /// TryInternalFill index it directly and throw for a missing key, so callers filter with
        /// HasNoVariants or IsWithoutVariants first.
        /// </summary>
        public Dictionary<IsoPiece, List<PreparedPolygon>> variantsByPiece;

        /// <summary>
        /// Bounds per placement, filled lazily by GetBounds and never cleared here, so a
        /// placement's offsets or rotation must not change after its bounds are first read.
        /// </summary>
        public Dictionary<ExperimentalKernelPlacement, Rect> patch620BoundsCache;

        /// <summary>
        /// Counts every IsCandidateValid call, including those rejected on bounds and those
        /// accepted with no neighbours.
        /// </summary>
        public int patch620ValidationCalls;

        public int patch620BoundsRejects;

        public int patch620NoNeighborAccepts;

        /// <summary>
        /// Margin added on every side of a candidate's bounds before the broad-phase overlap test;
        /// a larger value sends more neighbours to the exact validator.
        /// </summary>
        public double patch620BroadInflateMm;

        /// <summary>
        /// Running totals of neighbours seen before and after the broad-phase filter, summed over
        /// every IsCandidateValid call that reaches it.
        /// </summary>
        public int patch620BroadPairsBefore;

        public int patch620BroadPairsAfter;

        /// <summary>
        /// Gates ReportLivePlacement; when false no callback is made and no counter changes.
        /// </summary>
        public bool patch637LiveFinalEnabled;

        public List<ExperimentalKernelPlacement> placed;

        public int patch637LiveFinalAppended;

        public int patch637LiveFinalPreseed;

        public int patch637LiveFinalErrors;

        /// <summary>
        /// Total offsets tried by TryInternalFill across all calls; it is compared with
        /// internalFillTestLimit and never reset here.
        /// </summary>
        public int internalFillTests;

        public int internalFillTestLimit;

        /// <summary>
        /// Right edge of the region TryInternalFill may use; candidate bounds must end within it
        /// plus the 0.250001 tolerance.
        /// </summary>
        public double internalFillEnvelopeRight;

        /// <summary>
        /// Clearance used to put candidate edges just beside placed bounds in both searches and to
        /// detect contact in TryGapFirst.
        /// </summary>
        public double safeGap;

        public HashSet<IsoPiece> internallyFilledPieces;

        public bool patch638GapFirstEnabled;

        /// <summary>
        /// Right limit for TryGapFirst; a value of 1 or less makes it return false at once.
        /// </summary>
        public double appendRight;

        /// <summary>
        /// Only its Count is read here: TryGapFirst skips large pieces only while more than eight
        /// pieces are missing.
        /// </summary>
        public List<IsoPiece> missing;

        public int patch638GapFirstSkippedLarge;

        public int patch638GapFirstTests;

        public int patch638GapFirstValid;

        public int patch638GapFirstNoSlot;

        public List<(string name, int col, bool frontier, double previousRight, double anticipatedRight, double pieceWidth, double pieceHeight, double deltaRight, double usedTopY)> tailImpactRecords;

        public double tailImpactInitialRight;

        public List<(double Left, double Right, double Top, int Count)> columns;

        public NfpCoreV2ControlledPlacementSummary @partial;

        public List<IsoPiece> orderedMissing;

        public ExperimentalOpenSourceNestingEngine.RunBudgetScope run;

        public Func<int, bool> placedIndexFilter;

        public Func<int, double> placedRightSelector;

        public Func<ExperimentalKernelPlacement, int, (int, Rect)> placementEvaluator;

        public Func<ExperimentalKernelPlacement, int, IndexedBounds<int, Rect>> indexedBoundsSelector;

        internal bool IsNotPlaced(IsoPiece piece)
        {
            return !this.placedPieces.Contains(piece);
        }

        internal bool HasNoVariants(IsoPiece piece)
        {
            return !this.variantsByPiece.ContainsKey(piece);
        }

        internal bool IsWithoutVariants(IsoPiece piece)
        {
            return !this.variantsByPiece.ContainsKey(piece);
        }

        /// <summary>
        /// Returns a placement's bounds from the options' KernelPlacementBoundsProvider, computing
        /// them once per placement; null gives Rect.Empty without touching the cache.
        /// </summary>
        internal Rect GetBounds(ExperimentalKernelPlacement placement)
        {
            if (placement == null)
            {
                return Rect.Empty;
            }
            Rect value;
            if (this.patch620BoundsCache.TryGetValue(placement, out value))
            {
                return value;
            }
            // An empty result is cached as well, so IsCandidateValid rejects that placement again
            // without recomputing.
            Rect result = this.run.context.options.KernelPlacementBoundsProvider(placement);
            this.patch620BoundsCache[placement] = result;
            return result;
        }

        /// <summary>
        /// Checks a candidate in three stages: vertical fit within the sheet height, a cheap
        /// bounding-box filter over existing placements, then the options' KernelCandidateValidator
        /// on the survivors only. Horizontal limits are not checked here; both searches test Left
        /// and Right themselves afterwards. candidateBounds is set even when the result is false.
        /// </summary>
        internal bool IsCandidateValid(ExperimentalKernelPlacement candidate, IReadOnlyList<ExperimentalKernelPlacement> existing, out Rect candidateBounds)
        {
            this.patch620ValidationCalls++;
            candidateBounds = this.GetBounds(candidate);
            // Top may sit up to 0.250001 above zero and Bottom up to 0.250001 past height; with
            // height 600 a bottom of 600.2 passes and 600.3 fails.
            if (candidateBounds.IsEmpty || candidateBounds.Top < -0.250001 || candidateBounds.Bottom > this.run.context.height + 0.250001)
            {
                this.patch620BoundsRejects++;
                return false;
            }
            // With nothing placed the validator is never called, so a first piece is accepted on
            // bounds alone.
            if (existing == null || existing.Count == 0)
            {
                this.patch620NoNeighborAccepts++;
                return true;
            }
            Rect rect = candidateBounds;
            // The inflated copy is used only for filtering; candidateBounds keeps the true bounds.
            rect.Inflate(this.patch620BroadInflateMm, this.patch620BroadInflateMm);
            List<ExperimentalKernelPlacement> list = new List<ExperimentalKernelPlacement>();
            foreach (ExperimentalKernelPlacement item in existing)
            {
                // Entries with a null piece are skipped and never reach the validator.
                if (item != null && item.Piece != null)
                {
                    Rect rect2 = this.GetBounds(item);
                    if (!rect2.IsEmpty && rect.IntersectsWith(rect2))
                    {
                        list.Add(item);
                    }
                }
            }
            this.patch620BroadPairsBefore += existing.Count;
            this.patch620BroadPairsAfter += list.Count;
            // A candidate whose inflated box meets no neighbour is accepted without the exact
            // check, so only neighbours inside that box can make a candidate invalid.
            if (list.Count == 0)
            {
                this.patch620NoNeighborAccepts++;
                return true;
            }
            return !this.run.context.options.KernelCandidateValidator(candidate, list).IsInvalid;
        }

        /// <summary>
        /// Rightmost edge among non-empty bounds, e.g. bounds ending at 120 and 340 give 340; 0
        /// when source is empty or every bound is empty.
        /// </summary>
        internal double GetMaxRight(IReadOnlyList<ExperimentalKernelPlacement> source)
        {
            if (source.Count != 0)
            {
                return source.Select(this.GetBounds).Where((Rect b) => !b.IsEmpty).Select((Rect b) => b.Right)
                    .DefaultIfEmpty(0.0)
                    .Max();
            }
            return 0.0;
        }

        /// <summary>
        /// Sends a progress update for one placement to the options' LivePlacementApplied callback.
        /// PlacedCount is read from placed at call time, so calling after the piece is added to
        /// placed reports the new count. appendedPiece only chooses which counter grows.
        /// </summary>
        internal void ReportLivePlacement(ExperimentalKernelPlacement placement, bool appendedPiece)
        {
            if (!this.patch637LiveFinalEnabled || placement == null || this.run.context.options.LivePlacementApplied == null)
            {
                return;
            }
            // Exceptions from the callback are swallowed and counted in patch637LiveFinalErrors;
            // the success counters grow only after the callback returns.
            try
            {
                this.run.context.options.LivePlacementApplied(new ExperimentalLivePlacementUpdate
                {
                    Piece = placement.Piece,
                    OffsetX = placement.OffsetX,
                    OffsetY = placement.OffsetY,
                    RotationDeg = placement.RotationDeg,
                    PlacedCount = this.placed.Count,
                    TotalCount = this.run.context.pieces.Count
                });
                if (appendedPiece)
                {
                    this.patch637LiveFinalAppended++;
                }
                else
                {
                    this.patch637LiveFinalPreseed++;
                }
            }
            catch
            {
                this.patch637LiveFinalErrors++;
            }
        }

        /// <summary>
        /// Tallest height, narrowest width and smallest area over the piece's variants, each
        /// possibly from a different variant, using KernelBounds when set and Bounds otherwise. All
        /// three are 0 when no variant has non-empty bounds; a piece absent from variantsByPiece
        /// throws.
        /// </summary>
        internal (IsoPiece Piece, double MaxH, double MinW, double MinArea) MeasurePiece(IsoPiece piece)
        {
            List<Rect> list = this.variantsByPiece[piece].Select((PreparedPolygon v) => (!v.KernelBounds.IsEmpty) ? v.KernelBounds : v.Bounds).Where((Rect b) => !b.IsEmpty)
                .ToList();
            double num = list.Select((Rect b) => b.Height).DefaultIfEmpty(0.0).Max();
            double num2 = list.Select((Rect b) => b.Width).DefaultIfEmpty(0.0).Min();
            double num3 = list.Select((Rect b) => b.Width * b.Height).DefaultIfEmpty(0.0).Min();
            return (piece, num, num2, num3);
        }

        /// <summary>
        /// A fresh list of the non-empty bounds of all placements, in placed order, drawn through
        /// the cache.
        /// </summary>
        internal List<Rect> GetPlacedBounds()
        {
            return this.placed.Select(this.GetBounds).Where((Rect b) => !b.IsEmpty).ToList();
        }

        /// <summary>
        /// Tries every variant of the piece within x 0 to internalFillEnvelopeRight and y 0 to
        /// height, and returns true with the lowest-scoring offset that passes. Variants go
        /// smallest area first, then narrowest, then nearest to zero rotation, so smaller shapes
        /// are tried before the test budget runs out. On false, accepted is null, bounds empty,
        /// score positive infinity and area 0.
        /// </summary>
        internal bool TryInternalFill(IsoPiece piece, out ExperimentalKernelPlacement accepted, out Rect acceptedBounds, out double acceptedScore, out double acceptedArea)
        {
            accepted = null;
            acceptedBounds = Rect.Empty;
            acceptedScore = double.PositiveInfinity;
            acceptedArea = 0.0;
            double num = double.PositiveInfinity;
            // Tests done before this call; the difference from internalFillTests is this call's
            // count.
            int num2 = this.internalFillTests;
            // Per-call cap: twice the piece count held between 60 and 220, e.g. 20 pieces give 60,
            // 50 give 100 and 150 give 220.
            int num3 = Math.Max(60, Math.Min(220, this.run.context.pieces.Count * 2));
            foreach (PreparedPolygon item in from v in this.variantsByPiece[piece]
                                             orderby (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width * (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Height, (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width, Math.Abs(v.RotationDeg)
                                             select v)
            {
                // Three limits end the search: the run's completion clock, the shared
                // internalFillTestLimit and this call's cap; the same checks repeat in both offset
                // loops so a large grid stops midway.
                if (this.run.IsCompletionTimeUp() || this.internalFillTests >= this.internalFillTestLimit)
                {
                    break;
                }
                if (this.internalFillTests - num2 >= num3)
                {
                    break;
                }
                Rect rect = item.KernelBounds.IsEmpty ? item.Bounds : item.KernelBounds;
                // Variants taller than the sheet or wider than the envelope, beyond the 0.250001
                // tolerance, cannot fit and are skipped without spending tests.
                if (rect.IsEmpty || rect.Height > this.run.context.height + 0.250001 || rect.Width > this.internalFillEnvelopeRight + 0.250001)
                {
                    continue;
                }
                List<Rect> list = this.GetPlacedBounds();
                ExperimentalOpenSourceNestingEngine.WorldOffsetCandidates candidates = default;
                candidates.xCandidates = new SortedSet<long>();
                candidates.yCandidates = new SortedSet<long>();
                // The allowed range for the variant's bounds is stored in the struct before any
                // offset is added; offsets target the bounds rather than the origin, so an offset
                // of -rect.Left puts the left edge at x 0.
                candidates.minWorldLeft = 0.0 - rect.Left;
                candidates.maxWorldLeft = this.internalFillEnvelopeRight - rect.Right;
                candidates.minWorldTop = 0.0 - rect.Top;
                candidates.maxWorldTop = this.run.context.height - rect.Bottom;
                // Fixed targets: both envelope edges and its centre horizontally, and top, bottom
                // and centre vertically.
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(0.0 - rect.Left, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(this.internalFillEnvelopeRight - rect.Right, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate((this.internalFillEnvelopeRight - rect.Width) * 0.5 - rect.Left, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(0.0 - rect.Top, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(this.run.context.height - rect.Bottom, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate((this.run.context.height - rect.Height) * 0.5 - rect.Top, ref candidates);
                // For each placed box, targets put the variant just past it on either side with
                // safeGap clearance, or flush with its matching edges, on each axis.
                foreach (Rect item2 in list)
                {
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Right + this.safeGap - rect.Left, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Left - this.safeGap - rect.Right, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Left - rect.Left, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Right - rect.Right, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Bottom + this.safeGap - rect.Top, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Top - this.safeGap - rect.Bottom, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Top - rect.Top, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Bottom - rect.Bottom, ref candidates);
                }
                // The x and y sets form a full grid, x outer and y inner, both ascending; entries
                // are scaled by 0.1 when turned into offsets.
                foreach (long item3 in candidates.xCandidates)
                {
                    if (this.run.IsCompletionTimeUp() || this.internalFillTests >= this.internalFillTestLimit)
                    {
                        break;
                    }
                    if (this.internalFillTests - num2 >= num3)
                    {
                        break;
                    }
                    foreach (long item4 in candidates.yCandidates)
                    {
                        if (this.run.IsCompletionTimeUp() || this.internalFillTests >= this.internalFillTestLimit)
                        {
                            break;
                        }
                        if (this.internalFillTests - num2 >= num3)
                        {
                            break;
                        }
                        ExperimentalKernelPlacement experimentalKernelPlacement = new ExperimentalKernelPlacement
                        {
                            Piece = item.Piece,
                            OffsetX = SnapToTenthMm654((double)item3 * 0.1),
                            OffsetY = SnapToTenthMm654((double)item4 * 0.1),
                            RotationDeg = item.RotationDeg
                        };
                        // A test is counted before validation, so rejected offsets use up the caps
                        // too.
                        this.internalFillTests++;
                        // Left must be within 0.250001 of zero and Right within 0.250001 of the
                        // envelope edge, since IsCandidateValid checked only the vertical fit.
                        if (!this.IsCandidateValid(experimentalKernelPlacement, this.placed, out var candidateBounds) || candidateBounds.Left < -0.250001 || candidateBounds.Right > this.internalFillEnvelopeRight + 0.250001)
                        {
                            continue;
                        }
                        // Smallest distance from the candidate's side edges to any placed box's
                        // opposite side edge, and likewise for top and bottom; the boxes need not
                        // overlap on the other axis. 9999 applies only when nothing is placed.
                        double num4 = list.Select((Rect b) => Math.Min(Math.Abs(candidateBounds.Left - b.Right), Math.Abs(candidateBounds.Right - b.Left))).DefaultIfEmpty(9999.0)
                            .Min();
                        double num5 = list.Select((Rect b) => Math.Min(Math.Abs(candidateBounds.Top - b.Bottom), Math.Abs(candidateBounds.Bottom - b.Top))).DefaultIfEmpty(9999.0)
                            .Min();
                        double num6 = Math.Max(1.0, candidateBounds.Width * candidateBounds.Height);
                        // Lower score wins and the right edge dominates: with envelope 1000, Right
                        // 500, side gap 2, vertical gap 10, Top 100 and area 2000 the score is 400
                        // + 6 + 12.5 + 1.5 - 12 = 408. Ties keep the first offset found.
                        double num7 = candidateBounds.Right / Math.Max(1.0, this.internalFillEnvelopeRight) * 800.0 + num4 * 3.0 + num5 * 1.25 + candidateBounds.Top * 0.015 - num6 * 0.006;
                        if (num7 < num)
                        {
                            num = num7;
                            accepted = experimentalKernelPlacement;
                            acceptedBounds = candidateBounds;
                            acceptedScore = num7;
                            acceptedArea = num6;
                        }
                    }
                }
            }
            return accepted != null;
        }

        /// <summary>
        /// Smallest and largest bounding area and tallest height over the piece's variants; zeros
        /// when no variant has non-empty bounds, and a piece absent from variantsByPiece throws.
        /// </summary>
        internal (IsoPiece Piece, double MinArea, double MaxArea, double MaxHeight) MeasurePieceArea(IsoPiece piece)
        {
            List<Rect> list = this.variantsByPiece[piece].Select((PreparedPolygon v) => (!v.KernelBounds.IsEmpty) ? v.KernelBounds : v.Bounds).Where((Rect b) => !b.IsEmpty)
                .ToList();
            double num = list.Select((Rect b) => b.Width * b.Height).DefaultIfEmpty(0.0).Min();
            double num2 = list.Select((Rect b) => b.Width * b.Height).DefaultIfEmpty(0.0).Max();
            double num3 = list.Select((Rect b) => b.Height).DefaultIfEmpty(0.0).Max();
            return (piece, num, num2, num3);
        }

        internal bool IsNotInternallyFilled(IsoPiece piece)
        {
            return !this.internallyFilledPieces.Contains(piece);
        }

        /// <summary>
        /// Looks for a slot for the piece between x 0 and appendRight among pieces already placed,
        /// and returns the lowest-scoring valid offset. It returns false at once when
        /// patch638GapFirstEnabled is off, the piece has no variants, appendRight is 1 or less, or
        /// nothing with non-empty bounds is placed. Unlike TryInternalFill, the only stop is this
        /// call's test cap; the completion clock is not consulted.
        /// </summary>
        internal bool TryGapFirst(IsoPiece piece, out ExperimentalKernelPlacement accepted, out Rect acceptedBounds, out double acceptedScore)
        {
            accepted = null;
            acceptedBounds = Rect.Empty;
            acceptedScore = double.PositiveInfinity;
            if (!this.patch638GapFirstEnabled)
            {
                return false;
            }
            if (!this.variantsByPiece.TryGetValue(piece, out var value))
            {
                return false;
            }
            double num = Math.Max(0.0, this.appendRight);
            if (num <= 1.0 || this.placed.Count == 0)
            {
                return false;
            }
            List<Rect> list = (from p in this.placed
                               select this.GetBounds(p) into b
                               where !b.IsEmpty
                               select b).ToList();
            if (list.Count == 0)
            {
                return false;
            }
            // Size threshold: 1.65 times the upper median of placed areas, at least 1. Areas 100,
            // 200, 400 and 800 skip two and take 400, giving 660; a single area of 50 gives 82.5.
            double num2 = Math.Max(1.0, (from v in list.Select((Rect b) => b.Width * b.Height).DefaultIfEmpty(1.0)
                                         orderby v
                                         select v).Skip(Math.Max(0, list.Count / 2))
                .FirstOrDefault() * 1.65);
            // Variants that fit the sheet height, ordered smallest area, then narrowest, then
            // least rotation.
            List<(PreparedPolygon Variant, Rect Bounds)> list2 = (from x in value.Select(delegate (PreparedPolygon v)
                                                                  {
                                                                      Rect rect2 = ((!v.KernelBounds.IsEmpty) ? v.KernelBounds : v.Bounds);
                                                                      return (Variant: v, Bounds: rect2);
                                                                  })
                                                                  where !x.Bounds.IsEmpty && x.Bounds.Height <= this.run.context.height + 0.250001
                                                                  orderby x.Bounds.Width * x.Bounds.Height, x.Bounds.Width, Math.Abs(x.Variant.RotationDeg)
                                                                  select x).ToList();
            if (list2.Count == 0)
            {
                return false;
            }
            // A piece whose smallest variant exceeds the threshold is skipped only while more than
            // eight pieces are missing; near the end of the list large pieces are still tried.
            if (list2.Select((x) => x.Bounds.Width * x.Bounds.Height).DefaultIfEmpty(0.0).Min() > num2 && this.missing.Count > 8)
            {
                this.patch638GapFirstSkippedLarge++;
                return false;
            }
            int num3 = this.patch638GapFirstTests;
            // Per-call cap: 90 plus four per placed piece, held between 90 and 420, e.g. 10 placed
            // give 130 and 100 give 420.
            int num4 = Math.Max(90, Math.Min(420, 90 + this.placed.Count * 4));
            double num5 = double.PositiveInfinity;
            // One struct is reused across variants; its range fields and both sets are replaced
            // for each variant, so no candidates carry over between rotations.
            ExperimentalOpenSourceNestingEngine.WorldOffsetCandidates candidates = default;
            foreach (var item in list2)
            {
                if (this.patch638GapFirstTests - num3 >= num4)
                {
                    break;
                }
                PreparedPolygon variant = item.Variant;
                Rect bounds = item.Bounds;
                if (bounds.Width > num + 0.250001)
                {
                    continue;
                }
                candidates.minWorldLeft = 0.0 - bounds.Left;
                candidates.maxWorldLeft = num - bounds.Right;
                candidates.minWorldTop = 0.0 - bounds.Top;
                candidates.maxWorldTop = this.run.context.height - bounds.Bottom;
                if (candidates.maxWorldLeft < candidates.minWorldLeft - 0.250001 || candidates.maxWorldTop < candidates.minWorldTop - 0.250001)
                {
                    continue;
                }
                candidates.xCandidates = new SortedSet<long>();
                candidates.yCandidates = new SortedSet<long>();
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(0.0 - bounds.Left, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(num - bounds.Right, ref candidates);
                // Horizontal targets add the quarter, half and three-quarter points of the free
                // width, giving more starting columns than the internal fill.
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate((num - bounds.Width) * 0.25 - bounds.Left, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate((num - bounds.Width) * 0.5 - bounds.Left, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate((num - bounds.Width) * 0.75 - bounds.Left, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(0.0 - bounds.Top, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(this.run.context.height - bounds.Bottom, ref candidates);
                ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate((this.run.context.height - bounds.Height) * 0.5 - bounds.Top, ref candidates);
                // Per placed box, the same targets as the internal fill plus one that centres the
                // variant on the box on each axis.
                foreach (Rect item2 in list)
                {
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Right + this.safeGap - bounds.Left, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Left - this.safeGap - bounds.Right, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Left - bounds.Left, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate(item2.Right - bounds.Right, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldLeftCandidate((item2.Left + item2.Right - bounds.Width) * 0.5 - bounds.Left, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Bottom + this.safeGap - bounds.Top, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Top - this.safeGap - bounds.Bottom, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Top - bounds.Top, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate(item2.Bottom - bounds.Bottom, ref candidates);
                    ExperimentalOpenSourceNestingEngine.AddWorldTopCandidate((item2.Top + item2.Bottom - bounds.Height) * 0.5 - bounds.Top, ref candidates);
                }
                foreach (long item3 in candidates.xCandidates)
                {
                    if (this.patch638GapFirstTests - num3 >= num4)
                    {
                        break;
                    }
                    foreach (long item4 in candidates.yCandidates)
                    {
                        if (this.patch638GapFirstTests - num3 >= num4)
                        {
                            break;
                        }
                        ExperimentalKernelPlacement experimentalKernelPlacement = new ExperimentalKernelPlacement
                        {
                            Piece = variant.Piece,
                            OffsetX = SnapToTenthMm654((double)item3 * 0.1),
                            OffsetY = SnapToTenthMm654((double)item4 * 0.1),
                            RotationDeg = variant.RotationDeg
                        };
                        this.patch638GapFirstTests++;
                        if (!this.IsCandidateValid(experimentalKernelPlacement, this.placed, out var candidateBounds) || candidateBounds.Left < -0.250001 || candidateBounds.Right > num + 0.250001)
                        {
                            continue;
                        }
                        // patch638GapFirstValid counts offsets that passed, not pieces placed.
                        this.patch638GapFirstValid++;
                        double num6 = 0.0;
                        double num7 = 0.0;
                        double num8 = 0.0;
                        // Contact measures: num6 sums vertical overlap with boxes whose side edge
                        // lies within safeGap + 0.35 of the candidate's opposite side, num7 sums
                        // horizontal overlap with boxes touching above or below in the same way,
                        // and num8 adds the smaller of the two overlaps for every box.
                        foreach (Rect item5 in list)
                        {
                            double num9 = Math.Max(0.0, Math.Min(candidateBounds.Bottom, item5.Bottom) - Math.Max(candidateBounds.Top, item5.Top));
                            double num10 = Math.Max(0.0, Math.Min(candidateBounds.Right, item5.Right) - Math.Max(candidateBounds.Left, item5.Left));
                            if (Math.Abs(candidateBounds.Left - item5.Right) <= this.safeGap + 0.35 || Math.Abs(candidateBounds.Right - item5.Left) <= this.safeGap + 0.35)
                            {
                                num6 += num9;
                            }
                            if (Math.Abs(candidateBounds.Top - item5.Bottom) <= this.safeGap + 0.35 || Math.Abs(candidateBounds.Bottom - item5.Top) <= this.safeGap + 0.35)
                            {
                                num7 += num10;
                            }
                            num8 += Math.Min(num10, num9);
                        }
                        double num11 = Math.Max(1.0, candidateBounds.Width * candidateBounds.Height);
                        double num12 = Math.Max(0.0, num - candidateBounds.Right);
                        // Lower score wins, with Right weighted 900 so a slot ending further left
                        // nearly always wins; contact, overlap and area only separate slots with
                        // close right edges. E.g. Right 300 equal to appendRight, Left 250, Top
                        // 40, 50 of side contact and area 2500 give 270000 + 62.5 + 0.8 - 150 - 5
                        // = 269908.3.
                        double num13 = candidateBounds.Right * 900.0 + candidateBounds.Left * 0.25 + candidateBounds.Top * 0.02 - num6 * 3.0 - num7 * 1.8 - num8 * 0.35 - num11 * 0.002 - num12 * 0.45;
                        if (num13 < num5)
                        {
                            num5 = num13;
                            accepted = experimentalKernelPlacement;
                            acceptedBounds = candidateBounds;
                            acceptedScore = num13;
                        }
                    }
                }
            }
            // patch638GapFirstNoSlot grows whenever the search ran and found nothing, including
            // when every variant was too wide.
            if (accepted == null)
            {
                this.patch638GapFirstNoSlot++;
                return false;
            }
            return true;
        }

        internal bool IsPlacedIndex(int i)
        {
            return i >= 0 && i < this.placed.Count;
        }

        /// <summary>
        /// Indexes placed directly, so i must pass IsPlacedIndex first; a placement with empty
        /// bounds yields Rect.Empty's Right, negative infinity.
        /// </summary>
        internal double GetPlacedRight(int i)
        {
            return this.GetBounds(this.placed[i]).Right;
        }
    }
}
