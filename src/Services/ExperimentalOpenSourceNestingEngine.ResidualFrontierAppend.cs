/*
 * Appends the pieces that the search left unplaced, growing the layout to the right. It uses a
 * scored fill phase over generated anchors, then a column phase that stacks pieces in vertical
 * columns past the current frontier. When no column position works, it falls back to a first-fit
 * spot further right. Both phases share one time budget and a right-edge limit. They add each
 * accepted placement to placed, placedPieces and boundsByPlacement, and record counters and a
 * trace in the partialAppend fields. Helper types summarise a piece's footprint, gather
 * de-duplicated anchor offsets, and reduce a piece to one bounding box for block shadow
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private sealed partial class CreaLikeSearchContext
        {
            /// <summary>
            /// Returns true only when every piece ends up placed. A false result can still leave
            /// some placements appended, because accepted placements are never rolled back.
            /// </summary>
            internal bool TryAppendRemainingFrontier()
            {
                // An already complete layout succeeds at once, without marking an append as
                // attempted.
                if (placed.Count >= context.pieces.Count)
                    return true;
                if (placed.Count < context.MinPlacedForResidualTarget())
                    return false;
                // Both kernel options must be set; otherwise nothing is tried and
                // partialAppendAttempted stays unset.
                if (context.options.KernelCandidateValidator == null || context.options.KernelPlacementBoundsProvider == null)
                    return false;

                partialAppendAttempted = true;
                var appendWatch = Stopwatch.StartNew();
                // The sweep budget is clamped to between 0.75 and 2.5 s, then capped by local time
                // left. Example: searchRemaining 10, budgetSeconds 4 gives Max(2, 1.2) = 2, then
                // Min(2, 2) = 2, then 2, capped by localRemaining.
                double searchRemaining = Math.Max(0.0, context.normalSearchDeadlineSeconds - context.stopwatch.Elapsed.TotalSeconds);
                double localRemaining = Math.Max(0.0, budgetSeconds - localWatch.Elapsed.TotalSeconds);
                double residualSweepSeconds = Math.Min(localRemaining, Math.Max(0.75, Math.Min(2.5, Math.Min(searchRemaining * 0.2, Math.Max(2.0, budgetSeconds * 0.3)))));

                // Any of the three clocks running out stops every loop below; each loop checks it
                // before costly work.
                bool AppendTimeUp() =>
                    appendWatch.Elapsed.TotalSeconds >= residualSweepSeconds
                    || localWatch.Elapsed.TotalSeconds >= budgetSeconds
                    || context.IsNormalSearchTimeUp();

                // A local budget of 0.05 s or less (including zero when the local time is spent)
                // is treated as no time at all.
                if (residualSweepSeconds <= 0.05)
                {
                    partialAppendTrace = "skipped=no-branch-time";
                    return false;
                }

                // The spacing between columns and the stacking gap never drop below 0.5.
                double gap = Math.Max(0.5, context.options.MinimumRealDistanceMm);
                var missing = context.pieces.Where(piece => !placedPieces.Contains(piece)).ToList();
                partialAppendMissing = missing.Count;
                if (missing.Count == 0)
                    return true;
                // Every missing piece must have variants; the later variantsByPiece[piece] lookups
                // rely on this. The check runs before any placement, so the layout is unchanged
                // when it fails.
                if (missing.Any(piece => !variantsByPiece.ContainsKey(piece)))
                    return false;

                // Each column tracks its horizontal extent, the next free y (its lowest bottom
                // plus gap), and how many pieces it holds.
                var columns = new List<(double Left, double Right, double Bottom, int Count)>();
                double right = GetCurrentRight();
                partialAppendStartRight = right;
                double fastCap = context.FastIncumbentTargetCap();
                // If the layout already reaches past the fast incumbent cap (with the 0.250001
                // tolerance used throughout), appending could only be worse, so it is skipped.
                if (right > fastCap + 0.250001)
                {
                    partialAppendRightLimit = fastCap;
                    partialAppendFinalRight = right;
                    partialAppendTrace = "skipped=partial-over-fast-cap";
                    return false;
                }

                // Appended pieces may reach at most 4500 beyond the current right edge, and never
                // beyond the cap. Example: right 1000 with cap 3000 gives 3000; with cap 9000 it
                // gives 5500.
                partialAppendRightLimit = Math.Min(right + 4500.0, fastCap);
                var trace = new List<string>();
                // Remaining pieces go tallest first, then by larger minimum width, then by larger
                // area. Removals keep this order for the column phase.
                var remaining = missing
                    .Select(DescribeFootprint)
                    .OrderByDescending(StatelessLambdas.Instance.FootprintMaxHeight)
                    .ThenByDescending(StatelessLambdas.Instance.FootprintMinWidth)
                    .ThenByDescending(StatelessLambdas.Instance.FootprintMaxArea)
                    .Select(StatelessLambdas.Instance.FootprintPiece)
                    .ToList();

                // The fill phase runs at most two passes and stops early after a pass that places
                // nothing.
                for (int pass = 0; pass < 2 && remaining.Count > 0 && !AppendTimeUp(); pass++)
                {
                    int appendedThisPass = 0;
                    // The fill phase tries the smallest pieces first, breaking ties by higher
                    // difficulty.
                    var ordered = remaining
                        .OrderBy(p => metrics[p].Area)
                        .ThenByDescending(p => metrics[p].Difficulty)
                        .ToList();
                    foreach (var piece in ordered)
                    {
                        if (AppendTimeUp())
                            break;

                        ExperimentalKernelPlacement best = null;
                        Rect bestBounds = Rect.Empty;
                        double bestScore = double.PositiveInfinity;
                        foreach (var variant in variantsByPiece[piece].OrderBy(StatelessLambdas.Instance.CoreWidthForFill).ThenBy(StatelessLambdas.Instance.AbsRotationForFill))
                        {
                            if (AppendTimeUp())
                                break;

                            Rect local = GetCoreGeometryBounds651(variant);
                            if (local.IsEmpty || local.Height > context.height + 0.250001)
                                continue;

                            // Only the first 96 anchors per variant are tested, which bounds the
                            // work per variant.
                            foreach (var (x, y, kind) in GenerateAnchors(variant).Take(96))
                            {
                                if (AppendTimeUp())
                                    break;
                                // Anchors whose kind begins with new or skeleton are not used
                                // here. The remaining kinds earn the bonuses scored below.
                                if (kind.StartsWith("new", StringComparison.Ordinal) || kind.StartsWith("skeleton", StringComparison.Ordinal))
                                    continue;

                                var candidate = new ExperimentalKernelPlacement { Piece = variant.Piece, OffsetX = SnapToTenthMm654(x), OffsetY = SnapToTenthMm654(y), RotationDeg = variant.RotationDeg };
                                partialAppendTests++;
                                // A candidate is dropped when bounds cannot be built for it or
                                // when it passes the right limit.
                                if (!TryCreateCandidateBounds(candidate, out Rect bounds) || bounds.Right > partialAppendRightLimit + 0.250001)
                                    continue;

                                // Frontier growth costs 1e6 per unit, so the bonuses (at most
                                // 18500) only rank candidates with equal reach. Example: right
                                // 1000, cavity at bounds.Right 990, bottom 200 scores 1e9 + 24750
                                // + 70 - 12000 - 6500 = 1e9 + 6320. Any candidate reaching 1001
                                // scores at least 1.001e9.
                                double kindBonus = kind == "cavity" ? 12000.0 : kind == "frontier" ? 4500.0 : kind.StartsWith("edge", StringComparison.Ordinal) ? 2200.0 : 0.0;
                                double frontierBonus = bounds.Right <= right + 1.0 ? 6500.0 : 0.0;
                                double score = Math.Max(right, bounds.Right) * 1e6 + bounds.Right * 25.0 + bounds.Bottom * 0.35 - kindBonus - frontierBonus;
                                // The comparison is strict, so on a tie the first candidate
                                // generated is kept.
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    best = candidate;
                                    bestBounds = bounds;
                                }
                            }
                        }

                        if (best != null)
                        {
                            placed.Add(best);
                            placedPieces.Add(best.Piece);
                            boundsByPlacement[best] = bestBounds;
                            // The frontier is raised at once, so later pieces are scored against
                            // the new right edge.
                            right = Math.Max(right, bestBounds.Right);
                            partialAppendAppended++;
                            appendedThisPass++;
                            // The trace keeps at most 12 entries across both phases.
                            if (trace.Count < 12)
                                trace.Add($"fill:{best.Piece.Name}@{bestBounds.Right:0.#}");
                            // Removing from remaining is safe here because the loop walks the
                            // separate ordered list.
                            remaining.Remove(piece);
                        }
                    }

                    if (appendedThisPass == 0)
                        break;
                }

                // The limit of 3 passes is checked against the partialAppendPasses field, not a
                // counter local to this call.
                while (remaining.Count > 0 && !AppendTimeUp() && partialAppendPasses < 3)
                {
                    partialAppendPasses++;
                    int appendedThisPass = 0;
                    // The loop walks a copy because placed pieces are removed from remaining
                    // inside it.
                    foreach (var piece in remaining.ToList())
                    {
                        // Running out of time here returns false right away. Columns and trace are
                        // then not written to their fields.
                        if (AppendTimeUp())
                        {
                            partialAppendFinalRight = right;
                            return false;
                        }

                        ExperimentalKernelPlacement best = null;
                        Rect bestBounds = Rect.Empty;
                        int bestColumn = -1;
                        bool bestOpensColumn = false;
                        double bestScore = double.PositiveInfinity;
                        // The list is kept because the fallback below walks the same variant
                        // order.
                        var variants = variantsByPiece[piece].OrderBy(StatelessLambdas.Instance.CoreWidthForColumns).ThenBy(StatelessLambdas.Instance.AbsRotationForColumns).ToList();
                        foreach (var variant in variants)
                        {
                            if (AppendTimeUp())
                                break;

                            ShiftYPieceScope localScope = default;
                            localScope.local = GetCoreGeometryBounds651(variant);
                            if (localScope.local.IsEmpty || localScope.local.Height > context.height + 0.250001)
                                continue;

                            // Column indexes up to columns.Count are tried; the extra index opens
                            // a new column at right + gap. The count is taken once, before the
                            // loop.
                            for (int columnCount = columns.Count, column = 0; column <= columnCount; column++)
                            {
                                bool newColumn = column == columnCount;
                                double left = newColumn ? right + gap : columns[column].Left;
                                ShiftYCandidateScope yScope = default;
                                yScope.yCandidates = new SortedSet<long>();
                                // The y targets are: top edge, bottom edge, vertical centre, and
                                // centred on the quarter and three-quarter heights. The set holds
                                // integer keys that are later read as tenths through yKey * 0.1.
                                context.AddShiftEdgeCandidate(-localScope.local.Top, ref localScope, ref yScope);
                                context.AddShiftEdgeCandidate(context.height - localScope.local.Bottom, ref localScope, ref yScope);
                                context.AddShiftEdgeCandidate((context.height - localScope.local.Height) * 0.5 - localScope.local.Top, ref localScope, ref yScope);
                                context.AddShiftEdgeCandidate(context.height * 0.25 - localScope.local.Height * 0.5 - localScope.local.Top, ref localScope, ref yScope);
                                context.AddShiftEdgeCandidate(context.height * 0.75 - localScope.local.Height * 0.5 - localScope.local.Top, ref localScope, ref yScope);
                                if (!newColumn)
                                {
                                    // In an existing column, the piece is also tried just below
                                    // the column's recorded bottom, and one more gap lower. The
                                    // recorded bottom already includes one gap.
                                    context.AddShiftEdgeCandidate(columns[column].Bottom - localScope.local.Top, ref localScope, ref yScope);
                                    context.AddShiftEdgeCandidate(columns[column].Bottom + gap - localScope.local.Top, ref localScope, ref yScope);
                                }

                                foreach (long yKey in yScope.yCandidates)
                                {
                                    if (AppendTimeUp())
                                        break;

                                    var candidate = new ExperimentalKernelPlacement { Piece = variant.Piece, OffsetX = SnapToTenthMm654(left - localScope.local.Left), OffsetY = SnapToTenthMm654(yKey * 0.1), RotationDeg = variant.RotationDeg };
                                    partialAppendTests++;
                                    if (!TryCreateCandidateBounds(candidate, out Rect bounds) || bounds.Right > partialAppendRightLimit + 0.250001)
                                        continue;

                                    // A new column starts past the frontier, so it always reaches
                                    // further. Stacking in an existing column therefore wins
                                    // whenever it stays within the current right edge. The 250
                                    // penalty only separates candidates with equal reach, and
                                    // lower bottoms break the remaining ties.
                                    double reach = Math.Max(right, bounds.Right);
                                    double newColumnPenalty = newColumn ? 250.0 : 0.0;
                                    double score = reach * 1e6 + newColumnPenalty + bounds.Bottom;
                                    if (score < bestScore)
                                    {
                                        bestScore = score;
                                        best = candidate;
                                        bestBounds = bounds;
                                        bestColumn = column;
                                        bestOpensColumn = newColumn;
                                    }
                                }
                            }
                        }

                        // Fallback step: at least 20, or 8 × gap (gap 5 gives 40). The first
                        // candidate that gets valid bounds within the limit is taken, without
                        // scoring.
                        if (best == null)
                        {
                            double step = Math.Max(20.0, gap * 8.0);
                            FirstCompactionShiftYScope fallbackScope = default;
                            foreach (var variant in variants)
                            {
                                if (AppendTimeUp())
                                    break;

                                fallbackScope.local = GetCoreGeometryBounds651(variant);
                                if (fallbackScope.local.IsEmpty || fallbackScope.local.Height > context.height + 0.250001)
                                    continue;

                                double left = right + step;
                                fallbackScope.yCandidates = new SortedSet<long>();
                                context.AddFirstCompactionShiftEdgeCandidate(-fallbackScope.local.Top, ref fallbackScope);
                                context.AddFirstCompactionShiftEdgeCandidate(context.height - fallbackScope.local.Bottom, ref fallbackScope);
                                context.AddFirstCompactionShiftEdgeCandidate((context.height - fallbackScope.local.Height) * 0.5 - fallbackScope.local.Top, ref fallbackScope);
                                context.AddFirstCompactionShiftEdgeCandidate(context.height * 0.25 - fallbackScope.local.Height * 0.5 - fallbackScope.local.Top, ref fallbackScope);
                                context.AddFirstCompactionShiftEdgeCandidate(context.height * 0.75 - fallbackScope.local.Height * 0.5 - fallbackScope.local.Top, ref fallbackScope);
                                foreach (long yKey in fallbackScope.yCandidates)
                                {
                                    if (AppendTimeUp())
                                        break;

                                    var candidate = new ExperimentalKernelPlacement { Piece = variant.Piece, OffsetX = SnapToTenthMm654(left - fallbackScope.local.Left), OffsetY = SnapToTenthMm654(yKey * 0.1), RotationDeg = variant.RotationDeg };
                                    partialAppendTests++;
                                    if (TryCreateCandidateBounds(candidate, out Rect bounds) && !(bounds.Right > partialAppendRightLimit + 0.250001))
                                    {
                                        best = candidate;
                                        bestBounds = bounds;
                                        bestColumn = columns.Count;
                                        bestOpensColumn = true;
                                        break;
                                    }
                                }

                                if (best != null)
                                    break;
                            }
                        }

                        // An unplaceable piece stays in remaining and is retried in the next
                        // column pass.
                        if (best == null)
                        {
                            partialAppendSkipped++;
                            continue;
                        }

                        placed.Add(best);
                        placedPieces.Add(best.Piece);
                        boundsByPlacement[best] = bestBounds;
                        right = Math.Max(right, bestBounds.Right);
                        partialAppendAppended++;
                        // A new column records the piece's extent, with bottom + gap as the next
                        // free y.
                        if (bestOpensColumn || bestColumn >= columns.Count)
                        {
                            columns.Add((bestBounds.Left, bestBounds.Right, bestBounds.Bottom + gap, 1));
                        }
                        else
                        {
                            var existing = columns[bestColumn];
                            // Joining a column widens its extent, lowers its next free y when
                            // needed, and counts the piece.
                            columns[bestColumn] = (Math.Min(existing.Left, bestBounds.Left), Math.Max(existing.Right, bestBounds.Right), Math.Max(existing.Bottom, bestBounds.Bottom + gap), existing.Count + 1);
                        }

                        if (trace.Count < 12)
                            trace.Add($"{best.Piece.Name}@{bestBounds.Right:0.#}");
                        remaining.Remove(piece);
                        appendedThisPass++;
                        // Leaving early still finishes the pass, so the counters and fields below
                        // are written.
                        if (AppendTimeUp())
                            break;
                    }

                    if (appendedThisPass == 0)
                        break;
                }

                partialAppendColumns = columns.Count;
                partialAppendTrace = trace.Count == 0 ? "-" : string.Join(">", trace);
                partialAppendFinalRight = right;
                // Completeness is judged against the full piece count, not only against the pieces
                // that were missing.
                partialAppendComplete = placed.Count == context.pieces.Count;
                return partialAppendComplete;
            }

            /// <summary>
            /// Gives the largest right edge over all placements with non-empty bounds, or 0 when
            /// there are none.
            /// </summary>
            internal double GetCurrentRight()
            {
                if (placed.Count == 0)
                    return 0.0;
                return placed
                    .Select(context.PlacementBounds)
                    .Where(b => !b.IsEmpty)
                    .Select(b => b.Right)
                    .DefaultIfEmpty(0.0)
                    .Max();
            }

            /// <summary>
            /// Aggregates over a piece's non-empty variant bounds: maximum height, minimum width
            /// and maximum area. These may come from different variants. All three are 0 when no
            /// variant has bounds.
            /// </summary>
            internal PieceFootprint<IsoPiece, double, double, double> DescribeFootprint(IsoPiece piece)
            {
                var footprints = variantsByPiece[piece].Select(GetCoreGeometryBounds651).Where(b => !b.IsEmpty).ToList();
                double maxHeight = footprints.Select(b => b.Height).DefaultIfEmpty(0.0).Max();
                double minWidth = footprints.Select(b => b.Width).DefaultIfEmpty(0.0).Min();
                double maxArea = footprints.Select(b => b.Width * b.Height).DefaultIfEmpty(0.0).Max();
                return new PieceFootprint<IsoPiece, double, double, double>(piece, maxHeight, minWidth, maxArea);
            }
        }

        /// <summary>
        /// Holds the working state for collecting anchor offsets. anchors and owner must be set
        /// before AddAnchor is called, and localHeight is used for clamping independently of local.
        /// </summary>
        private sealed class AnchorGenerationScope
        {
            public double localHeight;
            public Rect local;
            public List<(double X, double Y, string Kind)> anchors;
            public bool macroBlockPhase;
            public double macroStart;
            public double macroEnd;
            public CreaLikeSearchContext owner;

            /// <summary>
            /// Turns a target top-left corner into a placement offset rounded to 0.5, keeping only
            /// the first anchor at each offset. Example: targetLeft 100.3 with local.Left 10 gives
            /// 90.3, which rounds to 90.5.
            /// </summary>
            internal void AddAnchor(double targetLeft, double targetTop, string kind)
            {
                if (!double.IsFinite(targetLeft) || !double.IsFinite(targetTop))
                    return;

                double maxTop = owner.context.height - localHeight;
                // Top is clamped into [0, height − localHeight]. When the piece is taller than the
                // material, the upper bound is negative and the clamp yields 0.
                targetTop = Math.Max(0.0, Math.Min(maxTop, targetTop));
                double offsetX = targetLeft - local.Left;
                double offsetY = targetTop - local.Top;
                double qx = Math.Round(offsetX * 2.0) / 2.0;
                double qy = Math.Round(offsetY * 2.0) / 2.0;
                // Duplicates are found by a linear scan, and the kind of the earlier anchor is
                // kept.
                if (anchors.Any(a => Math.Abs(a.X - qx) < 0.001 && Math.Abs(a.Y - qy) < 0.001))
                    return;
                anchors.Add((qx, qy, kind));
            }

            /// <summary>
            /// During the macro block phase, the score comes from ComputeHorizontalOverlap654
            /// between the bounds and a full-height band from macroStart to macroEnd. Otherwise it
            /// is simply the right edge.
            /// </summary>
            internal double ScoreRight(Rect bounds)
            {
                return macroBlockPhase
                    ? ComputeHorizontalOverlap654(bounds, new Rect(macroStart, 0.0, macroEnd - macroStart, owner.context.height))
                    : bounds.Right;
            }
        }

        private sealed class BlockShadowItemFactory
        {
            public double materialHeight;

            /// <summary>
            /// Reduces a piece's variants to one bounding-box summary, or null when the filter
            /// leaves no candidate.
            /// </summary>
            internal Patch648BlockShadowItem CreateShadowItem(IGrouping<IsoPiece, PreparedPolygon> group)
            {
                var candidates = group.Select(StatelessLambdas.Instance.ToVariantWithBounds).Where(StatelessLambdas.Instance.HasPositiveBounds).ToList();
                if (candidates.Count == 0)
                    return null;

                // Variants that fit the material height (within tolerance) come first, then those
                // with the least excess height, then narrowest, smallest shadow angle and lowest.
                // Example: with height 1000, a 900-tall variant 500 wide beats a 1200-tall one 300
                // wide.
                var best = candidates
                    .OrderBy(x => x.Bounds.Height > materialHeight + 0.250001 ? 1 : 0)
                    .ThenBy(x => Math.Max(0.0, x.Bounds.Height - materialHeight))
                    .ThenBy(StatelessLambdas.Instance.BoundsWidth)
                    .ThenBy(StatelessLambdas.Instance.AbsShadowAngle)
                    .ThenBy(StatelessLambdas.Instance.BoundsHeight)
                    .First();
                double width = Math.Max(0.0, best.Bounds.Width);
                double height = Math.Max(0.0, best.Bounds.Height);
                double area = Math.Max(0.0, width * height);
                // Flooring the short side at 1 keeps SlenderRatio finite. Example: 400 × 50 gives
                // 8.
                double shortSide = Math.Max(1.0, Math.Min(width, height));
                double longSide = Math.Max(width, height);
                return new Patch648BlockShadowItem
                {
                    Piece = best.Variant.Piece,
                    Name = best.Variant.Piece.Name ?? "?",
                    Width = width,
                    Height = height,
                    Area = area,
                    RotationDeg = best.Variant.RotationDeg,
                    SlenderRatio = longSide / shortSide,
                    FitsHeight = height <= materialHeight + 0.250001
                };
            }
        }

        private sealed partial class BlockShadowAssignmentScope
        {
            /// <summary>
            /// These are public mutable fields without initializers, so the lists, set and factory
            /// are null until assigned.
            /// </summary>
            public double blockWidth;
            public List<Patch648BlockShadowBin> blocks;
            public int openedBlocks;
            public int heightRejects;
            public double targetFillY;
            public double targetDensity;
            public HashSet<IsoPiece> assigned;
            public int reusedBlocks;
            public int overflowNewBlocks;
            public double lowFillRisk;
            public double lowDensityRisk;
            public BlockShadowItemFactory shadowScope;
        }
    }
}
