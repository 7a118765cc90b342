/*
 * Lays pieces into a strip of fixed height, column by column, and then re-places that draft
 * through the kernel validator. Also provides a width filter for variants and the timing rules for
 * the completion phase. TryBuildScaffold takes the order from BuildDifficultyInterleavedOrder. It
 * asks TrySelectColumnPiece for the best remaining piece and lets TryPlaceAtColumnExtreme stack it
 * at the low-y or high-y end of the current column, moving x right once each column closes.
 * TryReplayOnKernel then walks that scaffold in order, nudging each placement until the validator
 * accepts it against the pieces already accepted. RunBudgetScope derives every stop decision from
 * the shared context stopwatch, the normal deadline, maxSeconds and an optional overtime
 * allowance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private sealed partial class ScaffoldWidthSearch
    {
        /// <summary>
        /// Builds a piece order that mixes the hardest pieces with the smallest ones so columns get
        /// filler. Ties in both sorts fall back to the name, ignoring case.
        /// </summary>
        internal List<IsoPiece> BuildDifficultyInterleavedOrder()
        {
            var high = context.pieces.OrderByDescending(piece => pieceMetrics[piece].Difficulty).ThenBy(piece => piece.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var low = context.pieces.OrderBy(piece => pieceMetrics[piece].Area).ThenBy(piece => piece.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var ordered = new List<IsoPiece>();
            var emitted = new HashSet<IsoPiece>();
            var lowIndex = 0;
            for (var i = 0; i < high.Count; i++)
            {
                if (emitted.Add(high[i])) ordered.Add(high[i]);
                // Slips in a filler after every second hard piece. With hard list H0..H3 the
                // output is H0, H1, L0, H2, H3, L1.
                if ((i + 1) % 2 != 0) continue;
                while (lowIndex < low.Count && !emitted.Add(low[lowIndex])) lowIndex++;
                if (lowIndex >= low.Count) continue;

                ordered.Add(low[lowIndex]);
                lowIndex++;
            }
            foreach (var piece in low)
                if (emitted.Add(piece)) ordered.Add(piece);
            return ordered;
        }

        internal bool TryBuildScaffold(
            double targetWidth,
            out List<ExperimentalKernelPlacement> scaffold,
            out int scaffoldColumns,
            out double scaffoldRight)
        {
            ExperimentalOpenSourceNestingEngine.ScaffoldColumnState columnState = default;
            columnState.targetWidth = targetWidth;
            scaffold = new List<ExperimentalKernelPlacement>();
            scaffoldColumns = 0;
            scaffoldRight = 0;
            var strip = new List<ExperimentalKernelPlacement>();
            columnState.order = BuildDifficultyInterleavedOrder();
            columnState.remaining = new HashSet<IsoPiece>(columnState.order);
            var columnCount = 0;
            // For any positive height this equals max(360, height*0.44). For example, a height of
            // 1000 gives 440.
            columnState.estimatedColumnWidth = Math.Max(360.0, Math.Min(context.height * 0.58, context.height * 0.44));
            if (columnState.targetWidth > 1.0)
            {
                // Re-derives the column width from the target. For example, target 2000 and height
                // 1000 give round(2000/440)=5 columns, so the width is max(320, min(620, 400)) =
                // 400.
                var targetColumns = Math.Max(2, (int)Math.Round(columnState.targetWidth / columnState.estimatedColumnWidth));
                columnState.estimatedColumnWidth = Math.Max(320.0, Math.Min(context.height * 0.62, columnState.targetWidth / Math.Max(1, targetColumns)));
            }
            // Lets columns run past the target width. For example, target 2000, widest piece 300
            // and 100 pieces give max(3500, 2000+300*6.5) = 3950.
            columnState.softOverflowLimit = Math.Max(
                columnState.targetWidth * 1.75,
                columnState.targetWidth + (widestPiece * Math.Max(3.0, Math.Sqrt(Math.Max(1.0, context.pieces.Count)) * 0.65)));
            columnState.x = 0;

            while (columnState.remaining.Count > 0 && !IsTimeLimitReached())
            {
                double bottomY = 0;
                double topY = context.height;
                // Alternates the starting end, so even columns begin at y=0 and odd columns begin
                // at the full height.
                var preferBottom = columnCount % 2 == 0;
                var placedInColumn = false;
                var localColumnWidth = columnState.estimatedColumnWidth;

                while (columnState.remaining.Count > 0 && !IsTimeLimitReached())
                {
                    double columnHeight = Math.Max(0, topY - bottomY);
                    // Ends the column once the free band between the two ends is too thin to hold
                    // anything.
                    if (columnHeight <= 0.25) break;

                    if (!TrySelectColumnPiece(columnHeight, localColumnWidth, !placedInColumn,
                            out var selectedPiece,
                            out var selectedVariant,
                            out var selectedLocal,
                            ref columnState))
                        break;

                    if (!placedInColumn)
                        localColumnWidth = Math.Max(columnState.estimatedColumnWidth, selectedLocal.Width);

                    bool placedExtreme;
                    double top;
                    placedExtreme = TryPlaceAtColumnExtreme(selectedLocal, ref bottomY, ref topY, ref preferBottom, out top);
                    if (!placedExtreme)
                        break;

                    var placement = new ExperimentalKernelPlacement
                    {
                        Piece = selectedPiece,
                        OffsetX = columnState.x - selectedLocal.Left,
                        OffsetY = top - selectedLocal.Top,
                        RotationDeg = selectedVariant.RotationDeg
                    };
                    strip.Add(placement);
                    columnState.remaining.Remove(selectedPiece!);
                    generated++;
                    placedInColumn = true;
                }

                // An empty column means nothing fit at full height. x and the remaining set are
                // unchanged, so a new column would select nothing either.
                if (!placedInColumn) break;

                columnCount++;
                columnState.x += localColumnWidth + gap;
                // Gives up once x passes the soft limit while pieces remain. The scaffold is then
                // returned incomplete.
                if (columnState.x > columnState.softOverflowLimit + 0.250001 && columnState.remaining.Count > 0)
                    break;
            }

            // The *Best counters keep maxima across calls, unlike the out values, which describe
            // only this attempt.
            scaffoldPlacedBest = Math.Max(scaffoldPlacedBest, strip.Count);
            scaffoldColumns = columnCount;
            scaffoldColumnsBest = Math.Max(scaffoldColumnsBest, scaffoldColumns);
            scaffoldRight = context.GetLayoutLength(strip);
            scaffoldRightBest = Math.Max(scaffoldRightBest, scaffoldRight);
            // Counts complete scaffolds whose right edge still overshoots the target width.
            if (strip.Count == context.pieces.Count && scaffoldRight > columnState.targetWidth + 0.250001)
                scaffoldSoftOverflowTargets++;
            scaffold = strip;
            return strip.Count == context.pieces.Count;
        }

        /// <summary>
        /// Picks the highest-scoring remaining piece that fits the free height and column width
        /// without passing the soft limit. Candidates are visited in the interleaved order, and
        /// because only a strictly higher score replaces the choice, ties go to the earlier piece.
        /// </summary>
        internal bool TrySelectColumnPiece(
            double availableHeight,
            double columnWidth,
            bool firstInColumn,
            out IsoPiece? selectedPiece,
            out PreparedPolygon selectedVariant,
            out WpfRect selectedLocal,
            ref ExperimentalOpenSourceNestingEngine.ScaffoldColumnState columnState)
        {
            selectedPiece = null;
            selectedVariant = null!;
            selectedLocal = WpfRect.Empty;
            var selectedScore = double.NegativeInfinity;
            foreach (var candidate in columnState.order)
            {
                if (!columnState.remaining.Contains(candidate)) continue;

                var variant = GetWideBottomLeftRepresentative(candidate, columnState.targetWidth);
                var local = context.GetVariantBounds(variant);
                if (local.IsEmpty || local.Height <= 0 || local.Width <= 0 || local.Height > availableHeight + 0.0001 ||
                    local.Height > context.height + 0.250001)
                    continue;

                // A first piece may widen the column, but later pieces are held to the width
                // already fixed.
                var requiredWidth = firstInColumn ? Math.Max(columnState.estimatedColumnWidth, local.Width) : columnWidth;
                if (!firstInColumn && local.Width > requiredWidth + 0.250001) continue;
                if (columnState.x + requiredWidth > columnState.softOverflowLimit + 0.250001) continue;

                // Math.Max(1, ...) keeps both ratios finite when the free height or the width
                // drops below 1.
                var heightRatio = local.Height / Math.Max(1, availableHeight);
                var widthRatio = local.Width / Math.Max(1, requiredWidth);
                // For the first piece, height*120 dominates, so the tallest piece opens the
                // column. Later, heightRatio*100000 dominates: with 400 free, a 380-high piece
                // scores 95000 against 50000 for a 200-high one.
                var score = firstInColumn
                    ? pieceMetrics[candidate].Difficulty * 0.35 + local.Height * 120.0 + widthRatio * 500.0
                    : heightRatio * 100000.0 + widthRatio * 1600.0 + pieceMetrics[candidate].Area * 0.015;
                if (score <= selectedScore) continue;

                selectedScore = score;
                selectedPiece = candidate;
                selectedVariant = variant;
                selectedLocal = local;
            }
            return selectedPiece is not null;
        }

        /// <summary>
        /// Puts the piece at the preferred end if it fits, otherwise at the other end. It then
        /// flips the preference, so pieces alternate ends. Example: height 1000, gap 5 and a
        /// 300-high piece at the low end give top=0 and bottomY=305. A following 200-high piece at
        /// the high end gets top=800 and topY=795.
        /// </summary>
        internal bool TryPlaceAtColumnExtreme(WpfRect local, ref double bottomY, ref double topY, ref bool preferBottom, out double top)
        {
            top = 0;
            // Both tests allow 0.0001 of slack so that a piece that exactly fills the remaining
            // band is still accepted.
            var bottomFits = bottomY + local.Height <= topY + 0.0001;
            var topFits = topY - local.Height >= bottomY - 0.0001;
            if (preferBottom && bottomFits)
            {
                top = bottomY;
                bottomY += local.Height + gap;
                preferBottom = false;
                return true;
            }
            if (preferBottom && topFits)
            {
                top = topY - local.Height;
                topY -= local.Height + gap;
                preferBottom = true;
                return true;
            }
            if (!preferBottom && topFits)
            {
                top = topY - local.Height;
                topY -= local.Height + gap;
                preferBottom = true;
                return true;
            }
            if (!preferBottom && bottomFits)
            {
                top = bottomY;
                bottomY += local.Height + gap;
                preferBottom = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Re-places each scaffold piece in order, trying offset pairs from
        /// EnumerateCenteredSearchSteps653 in both axes. A candidate must stay inside the height
        /// and the target width with 0.25 tolerance, and the validator must accept it against the
        /// already accepted placements.
        /// </summary>
        internal bool TryReplayOnKernel(
            IReadOnlyList<ExperimentalKernelPlacement> scaffold,
            double targetWidth,
            out List<ExperimentalKernelPlacement> hardPlacements)
        {
            hardPlacements = new List<ExperimentalKernelPlacement>();
            foreach (var candidate in scaffold)
            {
                // Once the time limit is hit, the placements accepted so far are returned and the
                // method reports failure.
                if (IsTimeLimitReached()) break;

                var targetBounds = context.GetPlacementBounds(candidate);
                (ExperimentalKernelPlacement Placement, WpfRect Bounds, double Score)? best = null;
                foreach (var xOffset in EnumerateCenteredSearchSteps653(3.0))
                foreach (var yOffset in EnumerateCenteredSearchSteps653(3.0))
                {
                    if (IsTimeLimitReached()) break;

                    var moved = new ExperimentalKernelPlacement
                    {
                        Piece = candidate.Piece,
                        OffsetX = candidate.OffsetX + xOffset,
                        OffsetY = candidate.OffsetY + yOffset,
                        RotationDeg = candidate.RotationDeg
                    };
                    var bounds = context.GetPlacementBounds(moved);
                    if (bounds.IsEmpty || bounds.Left < -0.250001 || bounds.Top < -0.250001 || bounds.Bottom > context.height + 0.250001 ||
                        bounds.Right > targetWidth + 0.250001)
                        continue;

                    replayKernelTests++;
                    if (context.options.KernelCandidateValidator(moved, hardPlacements).IsInvalid) continue;

                    replayKernelValid++;
                    // Prefers the smallest nudge, weighting x more than y. It also slightly
                    // favours a smaller right edge and staying close to the scaffold bounds.
                    var score = Math.Abs(xOffset) * 0.25 + Math.Abs(yOffset) * 0.12 + bounds.Right * 0.001;
                    if (!targetBounds.IsEmpty)
                        score += Math.Abs(bounds.Left - targetBounds.Left) * 0.01 + Math.Abs(bounds.Top - targetBounds.Top) * 0.004;
                    if (best is null || score < best.Value.Score)
                        best = (moved, bounds, score);
                }

                // Stops at the first piece with no valid offset, so the result is always a prefix
                // of the scaffold and later pieces are never tried.
                if (best is null) break;

                hardPlacements.Add(best.Value.Placement);
                replayPlacedBest = Math.Max(replayPlacedBest, hardPlacements.Count);
            }
            return hardPlacements.Count == context.pieces.Count;
        }
    }

    private sealed class ScaffoldVariantFilter
    {
        public double targetWidth;

        public ScaffoldWidthSearch scaffoldSearch = default!;

        /// <summary>
        /// Accepts a variant only if its bounds exist and fit both the target width and the strip
        /// height, each with 0.25 tolerance. Both fields must be set before the first call.
        /// </summary>
        internal bool FitsTargetWidth(VariantWithBounds<PreparedPolygon, WpfRect> x)
        {
            return !x.Bounds.IsEmpty &&
                   x.Bounds.Width <= targetWidth + 0.250001 &&
                   x.Bounds.Height <= scaffoldSearch.context.height + 0.250001;
        }
    }

    private sealed partial class RunBudgetScope
    {
        public bool mayUseCompletionOvertime;

        public bool overtimeUiNotified;

        public int overtimeLimitSeconds;

        public Stopwatch completionWatch = default!;

        public double accurateBudgetSeconds;

        public double fastGuidedBudgetSeconds;

        public Stopwatch branchWatch = default!;

        public double branchCompactBudgetSeconds;

        public Action<ExperimentalLivePlacementUpdate>? patch639LiveSink;

        public int patch639LegacyTailLiveUpdates;

        public int patch639LegacyTailLiveErrors;

        public NfpCoreV2ControlledPlacementSummary? bestPartial;

        public Action<ExperimentalKernelPlacement, int, int>? patch639LegacyTailLiveCallback;

        public double patch618Promotion610SearchSeconds;

        public double patch618DeadlineAppendBuildSeconds;

        public double patch618DeadlineAppendBaselineValidationSeconds;

        public double patch618Promotion610FinalValidationSeconds;

        public double patch618DeadlineAppendTotalSeconds;

        /// <summary>
        /// Must be assigned before any method runs, because every deadline check reads its
        /// stopwatch and limits. The same holds for completionWatch and branchWatch, which the
        /// budget checks read.
        /// </summary>
        public ExperimentalOpenSourceNestingEngine.NestingRunContext context = default!;

        /// <summary>
        /// Fires the overtime callback at most once, and only once elapsed time passes maxSeconds
        /// with overtime allowed. Exceptions from the callback are swallowed so that a failing
        /// handler cannot end the run.
        /// </summary>
        internal void NotifyOvertimeStarted()
        {
            if (!mayUseCompletionOvertime || overtimeUiNotified || context.maxSeconds <= 0 ||
                context.stopwatch.Elapsed.TotalSeconds < context.maxSeconds)
                return;
            overtimeUiNotified = true;
            context.completionOvertimeUsed = true;
            try { context.options.OvertimeStarted?.Invoke(overtimeLimitSeconds); } catch { }
        }
        /// <summary>
        /// Before the normal deadline, time is never up. After it, time is up unless overtime is
        /// allowed. With overtime, time is up only after maxSeconds+overtimeLimitSeconds, or never
        /// if that limit is zero or less. Example: normal 50, max 60, overtime 30 give false at 70
        /// and true at 90.
        /// </summary>
        internal bool IsCompletionTimeUp()
        {
            if (context.IsStopRequested()) return true;
            if (context.maxSeconds <= 0) return false;
            var elapsed = context.stopwatch.Elapsed.TotalSeconds;
            if (elapsed < context.normalSearchDeadlineSeconds) return false;
            if (!mayUseCompletionOvertime) return true;
            if (elapsed < context.maxSeconds) return false;
            NotifyOvertimeStarted();
            return overtimeLimitSeconds > 0 && elapsed >= context.maxSeconds + overtimeLimitSeconds;
        }
        /// <summary>
        /// Mirrors IsCompletionTimeUp. With the figures 50/60/30 and 70 seconds elapsed, it returns
        /// 20. A zero maxSeconds means no limit.
        /// </summary>
        internal double GetCompletionSecondsLeft()
        {
            if (context.maxSeconds <= 0) return double.PositiveInfinity;
            var allowedAt = mayUseCompletionOvertime && overtimeLimitSeconds > 0
                ? context.maxSeconds + overtimeLimitSeconds
                : mayUseCompletionOvertime
                    ? double.PositiveInfinity
                    : context.normalSearchDeadlineSeconds;
            return Math.Max(0, allowedAt - context.stopwatch.Elapsed.TotalSeconds);
        }
        /// <summary>
        /// Stops when the accurate phase exhausts its own budget or the shared completion deadline
        /// passes, whichever comes first.
        /// </summary>
        internal bool ShouldStopAccurate()
        {
            NotifyOvertimeStarted();
            return completionWatch.Elapsed.TotalSeconds >= accurateBudgetSeconds || IsCompletionTimeUp();
        }
        internal bool ShouldStopBranchTail()
        {
            NotifyOvertimeStarted();
            var stop = branchWatch.Elapsed.TotalSeconds >= branchCompactBudgetSeconds || IsCompletionTimeUp();
            // Records a deadline stop only when the shared deadline caused it, not when just the
            // branch budget ran out.
            if (stop && IsCompletionTimeUp()) context.tailStoppedByDeadline = true;
            return stop;
        }
        /// <summary>
        /// Forwards one placement to the live sink. A failure, including an unset sink, whose
        /// invocation throws, is caught and only counted, so the tail keeps running.
        /// </summary>
        internal void PublishLegacyTailLivePlacement(ExperimentalKernelPlacement placement, int placedCount, int totalCount)
        {
            if (placement is null || placement.Piece is null) return;
            try
            {
                patch639LiveSink!(new ExperimentalLivePlacementUpdate
                {
                    Piece = placement.Piece,
                    OffsetX = placement.OffsetX,
                    OffsetY = placement.OffsetY,
                    RotationDeg = placement.RotationDeg,
                    PlacedCount = placedCount,
                    TotalCount = totalCount
                });
                patch639LegacyTailLiveUpdates++;
            }
            catch { patch639LegacyTailLiveErrors++; }
        }
        /// <summary>
        /// Resumes the best partial layout, which must be set. ShouldStopBranchTail serves as its
        /// stop test, so the tail obeys both the branch budget and the deadline. One argument drops
        /// from 80 to 48 when there are 120 or more pieces.
        /// </summary>
        internal NfpCoreV2ControlledPlacementSummary ResumeBestPartialWithTail(int maximumMissingPieces)
        {
            return NfpPlacementCoreV2.ResumeBestPartialWithDeterministicTail(
                context.preparation.Variants,
                context.height,
                bestPartial!,
                ShouldStopBranchTail,
                context.options.KernelCandidateValidator,
                context.options.KernelPlacementBoundsProvider,
                0.5,
                context.pieces.Count >= 120 ? 48 : 80,
                null,
                null,
                maximumMissingPieces,
                true,
                false,
                8,
                false,
                2,
                6,
                48,
                false,
                8,
                false,
                3,
                15,
                4,
                2,
                32,
                patch639LegacyTailLiveCallback);
        }
    }
}
