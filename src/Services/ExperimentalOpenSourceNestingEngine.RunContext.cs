/*
 * Holds the shared state of one nesting run (options, timing, pieces, the best fast layout so far
 * and trace values) and offers the checks and helpers that search stages call against it. Every
 * time check first asks the stop callback and then compares the stopwatch with maxSeconds or the
 * normal-search deadline. TryBuildScaffoldFirstSurface hands this context to a
 * ScaffoldWidthSearch, tries four strip widths, replays each complete scaffold on the kernel and
 * keeps the shortest replay. The bounds helpers go through the options' bounds provider and fall
 * back to the prepared variant's own bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;
using System.Diagnostics;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private sealed partial class NestingRunContext
    {
        public ExperimentalNestingOptions options;

        /// <summary>
        /// Zero or less turns off every elapsed-time limit below, so only a stop request can end
        /// the run.
        /// </summary>
        public double maxSeconds;

        public Stopwatch stopwatch;

        /// <summary>
        /// Read only when maxSeconds is positive, against the same stopwatch as maxSeconds.
        /// </summary>
        public double normalSearchDeadlineSeconds;

        public List<IsoPiece> pieces;

        /// <summary>
        /// A candidate must be at least 0.001 mm shorter than this value, so its value before the
        /// first update decides whether any candidate can be taken.
        /// </summary>
        public double fastIncumbentLengthMm;

        public List<ExperimentalKernelPlacement> fastIncumbentPlacements;

        public string fastIncumbentSource;

        /// <summary>
        /// Strip height; the scaffold builder refuses to run at 1.0 or below, and GetClampedHeight
        /// caps variant heights to it.
        /// </summary>
        public double height;

        public PolygonPreparationResult preparation;

        public double originalWidth;

        public FastNestingV3Pilot.Summary fastV3Pilot;

        public Stopwatch controlledStopwatch;

        public double controlledMaxSeconds;

        public bool completionOvertimeUsed;

        public bool tailStoppedByDeadline;

        public double totalBudgetSeconds;

        public double schedulerReserveSeconds;

        public string rightEdgePiecesTrace;

        public string rightEdgeMutationTrace;

        public int lastBoundaryRepairCount;

        public double lastBoundaryRepairMaxMm;

        public int lastPairMicroRepairCount;

        public double lastPairMicroRepairMaxMm;

        public string lastPairMicroRepairTrace;

        public bool largeLayoutMode;

        public ExperimentalNestingResult result;

        /// <summary>
        /// A missing callback gives false, and an exception from the callback is swallowed as
        /// false, so a failing callback never stops the run.
        /// </summary>
        internal bool IsStopRequested()
        {
            try
            {
                return options.ShouldStopRequested?.Invoke() ?? false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A stop request wins over the clock; otherwise the run is over once elapsed seconds reach
        /// maxSeconds.
        /// </summary>
        internal bool IsTimeUp()
        {
            if (!IsStopRequested())
            {
                if (maxSeconds > 0.0)
                {
                    return stopwatch.Elapsed.TotalSeconds >= maxSeconds;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same stop and maxSeconds test as IsTimeUp.
        /// </summary>
        internal bool IsTimeUpForRepair()
        {
            if (!IsStopRequested())
            {
                if (maxSeconds > 0.0)
                {
                    return stopwatch.Elapsed.TotalSeconds >= maxSeconds;
                }
                return false;
            }
            return true;
        }

        internal bool IsCancelled()
        {
            return IsStopRequested();
        }

        internal bool IsCancelledForRepair()
        {
            return IsStopRequested();
        }

        /// <summary>
        /// Same stop and maxSeconds test as IsTimeUp.
        /// </summary>
        internal bool IsTimeUpForTail()
        {
            if (!IsStopRequested())
            {
                if (maxSeconds > 0.0)
                {
                    return stopwatch.Elapsed.TotalSeconds >= maxSeconds;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// With maxSeconds 30 and a deadline of 24, this returns true at 25 s while IsTimeUp is
        /// still false.
        /// </summary>
        internal bool IsNormalSearchTimeUp()
        {
            if (!IsStopRequested())
            {
                if (maxSeconds > 0.0)
                {
                    return stopwatch.Elapsed.TotalSeconds >= normalSearchDeadlineSeconds;
                }
                return false;
            }
            return true;
        }

        internal void UpdateFastIncumbent(IReadOnlyList<ExperimentalKernelPlacement> candidate, double lengthMm, string source)
        {
            // Rejects candidates that miss pieces, have a non-finite or non-positive length, or do
            // not improve enough: against 1000.0 mm, 999.9995 is rejected and 999.998 is accepted.
            if (candidate.Count != pieces.Count || !double.IsFinite(lengthMm) || lengthMm <= 0.0 || lengthMm >= fastIncumbentLengthMm - 0.001)
            {
                return;
            }
            // New placement objects are stored, so later changes to the candidate's placement
            // objects do not reach the incumbent; the Piece reference is still shared.
            fastIncumbentPlacements.Clear();
            foreach (ExperimentalKernelPlacement item in candidate)
            {
                fastIncumbentPlacements.Add(new ExperimentalKernelPlacement
                {
                    Piece = item.Piece,
                    OffsetX = item.OffsetX,
                    OffsetY = item.OffsetY,
                    RotationDeg = item.RotationDeg
                });
            }
            fastIncumbentLengthMm = lengthMm;
            fastIncumbentSource = source;
        }

        internal bool TryBuildScaffoldFirstSurface(double budgetSeconds, out List<ExperimentalKernelPlacement> candidatePlacements, out double candidateLengthMm, out string candidateSummary)
        {
            ScaffoldWidthSearch context = new ScaffoldWidthSearch();
            context.context = this;
            context.budgetSeconds = budgetSeconds;
            candidatePlacements = new List<ExperimentalKernelPlacement>();
            candidateLengthMm = double.PositiveInfinity;
            candidateSummary = "PATCH 598 SCAFFOLD FIRST SURFACE BUILDER: attempted=no.";
            // Both kernel callbacks are needed for replay and for bounds, so without them no
            // attempt is made.
            if (context.budgetSeconds <= 0.1 || options.KernelCandidateValidator == null || options.KernelPlacementBoundsProvider == null || height <= 1.0)
            {
                candidateSummary = "PATCH 598 SCAFFOLD FIRST SURFACE BUILDER: attempted=no, motivo=budget/kernel non disponibile.";
                return false;
            }
            context.scaffoldWatch = Stopwatch.StartNew();
            // Only valid variants count, grouped per piece so the search can look up the rotations
            // of each piece.
            context.variantsByPiece = preparation.Variants.Where((PreparedPolygon v) => v.IsValid).GroupBy(delegate (PreparedPolygon v)
            {
                return v.Piece;
            }).ToDictionary(delegate (IGrouping<IsoPiece, PreparedPolygon> g)
            {
                return g.Key;
            }, delegate (IGrouping<IsoPiece, PreparedPolygon> g)
            {
                return g.ToList();
            });
            // Stops early with up to 12 piece names if any piece lacks the variants the search
            // needs.
            List<string> missingNames = pieces.Where(context.NeedsVariants).Select(delegate (IsoPiece piece)
            {
                return piece.Name ?? "?";
            }).ToList();
            if (missingNames.Count > 0)
            {
                candidateSummary = "PATCH 598 SCAFFOLD FIRST SURFACE BUILDER: attempted=si, complete=no, motivo=varianti mancanti " + string.Join(",", missingNames.Take(12));
                return false;
            }
            context.pieceMetrics = pieces.ToDictionary((IsoPiece piece) => piece, context.ComputeMetrics);
            // Each piece area is floored at 1, so the sum divided by height is the shortest
            // possible length at full packing, e.g. 360000 mm² over 600 mm gives 600 mm.
            double areaLowerBound = context.pieceMetrics.Values.Sum(m => Math.Max(1.0, m.Area)) / Math.Max(1.0, height);
            context.widestPiece = context.pieceMetrics.Values.Select(m => m.MaxWidth).DefaultIfEmpty(0.0).Max();
            // The original width only counts as a target if a piece at least 2 mm wider than the
            // widest one could fit in it.
            double originalTarget = ((originalWidth > context.widestPiece + 2.0) ? originalWidth : 0.0);
            double areaTarget = areaLowerBound / 0.72;
            // Assumes 72% packing density: with area bound 600, widest piece 300 and original
            // width 700, the base is max(302, max(700, 833.3)) = 833.3 mm.
            double targetBase = Math.Max(context.widestPiece + 2.0, (originalTarget > 0.0) ? Math.Max(originalTarget, areaTarget) : areaTarget);
            context.gap = Math.Max(0.0, options.MinimumRealDistanceMm);
            // The base of 833.3 gives trial widths 833.3, 900, 983.3 and 1100 mm.
            double[] widthFactors = new double[4] { 1.0, 1.08, 1.18, 1.32 };
            int targetCount = 0;
            int scaffoldCompleteCount = 0;
            context.scaffoldPlacedBest = 0;
            context.scaffoldColumnsBest = 0;
            context.scaffoldSoftOverflowTargets = 0;
            context.scaffoldRightBest = 0.0;
            context.replayPlacedBest = 0;
            context.replayKernelTests = 0;
            context.replayKernelValid = 0;
            context.generated = 0;
            double bestLength = double.PositiveInfinity;
            string bestTrace = "-";
            List<ExperimentalKernelPlacement> bestPlacements = new List<ExperimentalKernelPlacement>();
            foreach (double factor in widthFactors)
            {
                // The width loop stops at the search's own time limit, leaving the best replay
                // found so far.
                if (context.IsTimeLimitReached())
                {
                    break;
                }
                targetCount++;
                double targetWidth = Math.Max(context.widestPiece + 2.0, targetBase * factor);
                if (!context.TryBuildScaffold(targetWidth, out List<ExperimentalKernelPlacement> scaffoldPlacements, out int columns, out double scaffoldRight))
                {
                    continue;
                }
                scaffoldCompleteCount++;
                // Replay gets at least 0.250001 mm past the scaffold's right edge, e.g. target 900
                // and scaffold right 950 give 950.250001.
                double replayWidth = Math.Max(targetWidth, scaffoldRight + 0.250001);
                if (context.TryReplayOnKernel(scaffoldPlacements, replayWidth, out List<ExperimentalKernelPlacement> replayPlacements))
                {
                    double length = GetLayoutLength(replayPlacements);
                    // A later width must beat the best by more than 0.05 mm, so near-ties keep the
                    // narrower earlier factor.
                    if (length + 0.05 < bestLength)
                    {
                        bestLength = length;
                        bestPlacements = replayPlacements;
                        bestTrace = $"target={targetWidth:0.#};replay-width={replayWidth:0.#};factor={factor:0.###};columns={columns};scaffold-right={scaffoldRight:0.#};replay={replayPlacements.Count}";
                    }
                }
            }
            // Unless a replay placed every piece, the out values keep the empty list and infinite
            // length set at the start.
            bool valid = bestPlacements.Count == pieces.Count && double.IsFinite(bestLength);
            if (valid)
            {
                candidatePlacements = bestPlacements;
                candidateLengthMm = bestLength;
            }
            candidateSummary = $"PATCH 598 SCAFFOLD FIRST SURFACE BUILDER: attempted=si, " + $"mode=scaffold-bestfit-block-replay, budget={context.budgetSeconds:0.###}s, tempo={context.scaffoldWatch.Elapsed.TotalSeconds:0.###}s, " + $"targets={targetCount}, scaffold-complete={scaffoldCompleteCount}, scaffold-best={context.scaffoldPlacedBest}/{pieces.Count}, " + $"scaffold-columns={context.scaffoldColumnsBest}, scaffold-overflow={context.scaffoldSoftOverflowTargets}, scaffold-right={context.scaffoldRightBest:0.###}, " + $"replay-best={context.replayPlacedBest}/{pieces.Count}, " + $"area-lb={areaLowerBound:0.###} mm, target-base={targetBase:0.###} mm, " + $"generated={context.generated}, replay-kernel={context.replayKernelTests}, replay-valid={context.replayKernelValid}, " + $"best={(valid ? bestLength.ToString("0.###") + " mm" : "-")}, " + $"trace={bestTrace}, hard-valid={(valid ? "si" : "no")}.";
            return valid;
        }

        /// <summary>
        /// Depends on KernelPlacementBoundsProvider being set; the scaffold builder checks this
        /// before any search work.
        /// </summary>
        internal Rect GetPlacementBounds(ExperimentalKernelPlacement placement)
        {
            return options.KernelPlacementBoundsProvider(placement);
        }

        /// <summary>
        /// Measures the variant placed at the origin with its own rotation; an empty result falls
        /// back to KernelBounds, then to Bounds.
        /// </summary>
        internal Rect GetVariantBounds(PreparedPolygon variant)
        {
            ExperimentalKernelPlacement placement = new ExperimentalKernelPlacement
            {
                Piece = variant.Piece,
                OffsetX = 0.0,
                OffsetY = 0.0,
                RotationDeg = variant.RotationDeg
            };
            Rect bounds = GetPlacementBounds(placement);
            if (bounds.IsEmpty)
            {
                bounds = (variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds);
            }
            return bounds;
        }

        /// <summary>
        /// Gives 0 when no bounds are available; otherwise the shorter side of the rotated box.
        /// </summary>
        internal double GetMinimumRotatedDimension(PreparedPolygon variant)
        {
            Rect bounds = GetVariantBounds(variant);
            return bounds.IsEmpty ? 0.0 : Math.Min(bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Uses the polygon area when above 0.001; otherwise the bounding-box area floored at 1,
        /// and 1 when there are no bounds, so callers never get zero.
        /// </summary>
        internal double GetVariantArea(PreparedPolygon variant)
        {
            double area = Math.Abs(variant.SignedArea);
            if (area > 0.001)
            {
                return area;
            }
            Rect bounds = GetVariantBounds(variant);
            if (!bounds.IsEmpty)
            {
                return Math.Max(1.0, bounds.Width * bounds.Height);
            }
            return 1.0;
        }

        /// <summary>
        /// Length is the greatest right edge among non-empty bounds, and 0 for an empty list.
        /// </summary>
        internal double GetLayoutLength(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            return placements.Select(GetPlacementBounds).Where((Rect b) => !b.IsEmpty).Select((Rect b) => b.Right).DefaultIfEmpty(0.0).Max();
        }

        internal (PreparedPolygon Variant, Rect Bounds) ToVariantBounds(PreparedPolygon v)
        {
            return (v, GetVariantBounds(v));
        }

        /// <summary>
        /// Caps a variant height to the strip, e.g. height 600 and bounds height 640 give 600.
        /// </summary>
        internal double GetClampedHeight((PreparedPolygon Variant, Rect Bounds) x)
        {
            return Math.Min(height, x.Bounds.Height);
        }
    }
}
