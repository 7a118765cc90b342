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
    private sealed partial class ob
    {
        internal List<IsoPiece> gdq()
        {
            var high = gdl.pieces.OrderByDescending(piece => pieceMetrics[piece].Difficulty).ThenBy(piece => piece.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var low = gdl.pieces.OrderBy(piece => pieceMetrics[piece].Area).ThenBy(piece => piece.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var ordered = new List<IsoPiece>();
            var emitted = new HashSet<IsoPiece>();
            var lowIndex = 0;
            for (var i = 0; i < high.Count; i++)
            {
                if (emitted.Add(high[i])) ordered.Add(high[i]);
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

        internal bool gdt(
            double targetWidth,
            out List<ExperimentalKernelPlacement> scaffold,
            out int scaffoldColumns,
            out double scaffoldRight)
        {
            ExperimentalOpenSourceNestingEngine.pe a = default;
            a.targetWidth = targetWidth;
            scaffold = new List<ExperimentalKernelPlacement>();
            scaffoldColumns = 0;
            scaffoldRight = 0;
            var strip = new List<ExperimentalKernelPlacement>();
            a.order = gdq();
            a.remaining = new HashSet<IsoPiece>(a.order);
            var columnCount = 0;
            a.estimatedColumnWidth = Math.Max(360.0, Math.Min(gdl.height * 0.58, gdl.height * 0.44));
            if (a.targetWidth > 1.0)
            {
                var targetColumns = Math.Max(2, (int)Math.Round(a.targetWidth / a.estimatedColumnWidth));
                a.estimatedColumnWidth = Math.Max(320.0, Math.Min(gdl.height * 0.62, a.targetWidth / Math.Max(1, targetColumns)));
            }
            a.softOverflowLimit = Math.Max(
                a.targetWidth * 1.75,
                a.targetWidth + (widestPiece * Math.Max(3.0, Math.Sqrt(Math.Max(1.0, gdl.pieces.Count)) * 0.65)));
            a.x = 0;

            while (a.remaining.Count > 0 && !IsTimeLimitReached())
            {
                double bottomY = 0;
                double topY = gdl.height;
                var preferBottom = columnCount % 2 == 0;
                var placedInColumn = false;
                var localColumnWidth = a.estimatedColumnWidth;

                while (a.remaining.Count > 0 && !IsTimeLimitReached())
                {
                    double columnHeight = Math.Max(0, topY - bottomY);
                    if (columnHeight <= 0.25) break;

                    if (!gdu(columnHeight, localColumnWidth, !placedInColumn,
                            out var selectedPiece,
                            out var selectedVariant,
                            out var selectedLocal,
                            ref a))
                        break;

                    if (!placedInColumn)
                        localColumnWidth = Math.Max(a.estimatedColumnWidth, selectedLocal.Width);

                    bool placedExtreme;
                    double top;
                    placedExtreme = gdv(selectedLocal, ref bottomY, ref topY, ref preferBottom, out top);
                    if (!placedExtreme)
                        break;

                    var placement = new ExperimentalKernelPlacement
                    {
                        Piece = selectedPiece,
                        OffsetX = a.x - selectedLocal.Left,
                        OffsetY = top - selectedLocal.Top,
                        RotationDeg = selectedVariant.RotationDeg
                    };
                    strip.Add(placement);
                    a.remaining.Remove(selectedPiece!);
                    generated++;
                    placedInColumn = true;
                }

                if (!placedInColumn) break;

                columnCount++;
                a.x += localColumnWidth + gap;
                if (a.x > a.softOverflowLimit + 0.250001 && a.remaining.Count > 0)
                    break;
            }

            scaffoldPlacedBest = Math.Max(scaffoldPlacedBest, strip.Count);
            scaffoldColumns = columnCount;
            scaffoldColumnsBest = Math.Max(scaffoldColumnsBest, scaffoldColumns);
            scaffoldRight = gdl.GetLayoutLength(strip);
            scaffoldRightBest = Math.Max(scaffoldRightBest, scaffoldRight);
            if (strip.Count == gdl.pieces.Count && scaffoldRight > a.targetWidth + 0.250001)
                scaffoldSoftOverflowTargets++;
            scaffold = strip;
            return strip.Count == gdl.pieces.Count;
        }

        internal bool gdu(
            double availableHeight,
            double columnWidth,
            bool firstInColumn,
            out IsoPiece? selectedPiece,
            out PreparedPolygon selectedVariant,
            out WpfRect selectedLocal,
            ref ExperimentalOpenSourceNestingEngine.pe a)
        {
            selectedPiece = null;
            selectedVariant = null!;
            selectedLocal = WpfRect.Empty;
            var selectedScore = double.NegativeInfinity;
            foreach (var candidate in a.order)
            {
                if (!a.remaining.Contains(candidate)) continue;

                var variant = GetWideBottomLeftRepresentative(candidate, a.targetWidth);
                var local = gdl.GetVariantBounds(variant);
                if (local.IsEmpty || local.Height <= 0 || local.Width <= 0 || local.Height > availableHeight + 0.0001 ||
                    local.Height > gdl.height + 0.250001)
                    continue;

                var requiredWidth = firstInColumn ? Math.Max(a.estimatedColumnWidth, local.Width) : columnWidth;
                if (!firstInColumn && local.Width > requiredWidth + 0.250001) continue;
                if (a.x + requiredWidth > a.softOverflowLimit + 0.250001) continue;

                var heightRatio = local.Height / Math.Max(1, availableHeight);
                var widthRatio = local.Width / Math.Max(1, requiredWidth);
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

        internal bool gdv(WpfRect local, ref double bottomY, ref double topY, ref bool preferBottom, out double top)
        {
            top = 0;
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

        internal bool gdw(
            IReadOnlyList<ExperimentalKernelPlacement> scaffold,
            double targetWidth,
            out List<ExperimentalKernelPlacement> hardPlacements)
        {
            hardPlacements = new List<ExperimentalKernelPlacement>();
            foreach (var candidate in scaffold)
            {
                if (IsTimeLimitReached()) break;

                var targetBounds = gdl.GetPlacementBounds(candidate);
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
                    var bounds = gdl.GetPlacementBounds(moved);
                    if (bounds.IsEmpty || bounds.Left < -0.250001 || bounds.Top < -0.250001 || bounds.Bottom > gdl.height + 0.250001 ||
                        bounds.Right > targetWidth + 0.250001)
                        continue;

                    replayKernelTests++;
                    if (gdl.options.KernelCandidateValidator(moved, hardPlacements).IsInvalid) continue;

                    replayKernelValid++;
                    var score = Math.Abs(xOffset) * 0.25 + Math.Abs(yOffset) * 0.12 + bounds.Right * 0.001;
                    if (!targetBounds.IsEmpty)
                        score += Math.Abs(bounds.Left - targetBounds.Left) * 0.01 + Math.Abs(bounds.Top - targetBounds.Top) * 0.004;
                    if (best is null || score < best.Value.Score)
                        best = (moved, bounds, score);
                }

                if (best is null) break;

                hardPlacements.Add(best.Value.Placement);
                replayPlacedBest = Math.Max(replayPlacedBest, hardPlacements.Count);
            }
            return hardPlacements.Count == gdl.pieces.Count;
        }
    }

    private sealed class oo
    {
        public double targetWidth;

        public ob gea = default!;

        internal bool geb(ac<PreparedPolygon, WpfRect> x)
        {
            return !x.Bounds.IsEmpty &&
                   x.Bounds.Width <= targetWidth + 0.250001 &&
                   x.Bounds.Height <= gea.gdl.height + 0.250001;
        }
    }

    private sealed partial class op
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

        public ExperimentalOpenSourceNestingEngine.NestingRunContext gec = default!;

        internal void ged()
        {
            if (!mayUseCompletionOvertime || overtimeUiNotified || gec.maxSeconds <= 0 ||
                gec.stopwatch.Elapsed.TotalSeconds < gec.maxSeconds)
                return;
            overtimeUiNotified = true;
            gec.completionOvertimeUsed = true;
            try { gec.options.OvertimeStarted?.Invoke(overtimeLimitSeconds); } catch { }
        }
        internal bool gee()
        {
            if (gec.IsStopRequested()) return true;
            if (gec.maxSeconds <= 0) return false;
            var elapsed = gec.stopwatch.Elapsed.TotalSeconds;
            if (elapsed < gec.normalSearchDeadlineSeconds) return false;
            if (!mayUseCompletionOvertime) return true;
            if (elapsed < gec.maxSeconds) return false;
            ged();
            return overtimeLimitSeconds > 0 && elapsed >= gec.maxSeconds + overtimeLimitSeconds;
        }
        internal double gef()
        {
            if (gec.maxSeconds <= 0) return double.PositiveInfinity;
            var allowedAt = mayUseCompletionOvertime && overtimeLimitSeconds > 0
                ? gec.maxSeconds + overtimeLimitSeconds
                : mayUseCompletionOvertime
                    ? double.PositiveInfinity
                    : gec.normalSearchDeadlineSeconds;
            return Math.Max(0, allowedAt - gec.stopwatch.Elapsed.TotalSeconds);
        }
        internal bool geg()
        {
            ged();
            return completionWatch.Elapsed.TotalSeconds >= accurateBudgetSeconds || gee();
        }
        internal bool geh()
        {
            ged();
            var stop = branchWatch.Elapsed.TotalSeconds >= branchCompactBudgetSeconds || gee();
            if (stop && gee()) gec.tailStoppedByDeadline = true;
            return stop;
        }
        internal void gei(ExperimentalKernelPlacement placement, int placedCount, int totalCount)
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
        internal NfpCoreV2ControlledPlacementSummary gej(int maximumMissingPieces)
        {
            return NfpPlacementCoreV2.ResumeBestPartialWithDeterministicTail(
                gec.preparation.Variants,
                gec.height,
                bestPartial!,
                geh,
                gec.options.KernelCandidateValidator,
                gec.options.KernelPlacementBoundsProvider,
                0.5,
                gec.pieces.Count >= 120 ? 48 : 80,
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
