/*
 * Runs the candidate search for a greedy strip nesting. It picks which unplaced pieces to try
 * next, generates anchor positions for a piece variant, drops candidates whose bounds leave the
 * strip height or that the options' kernel validator marks invalid, and prices the rest with a
 * cost. The cost grows mainly with the used right extent and is reduced by contact and
 * anchor-family bonuses. The phase is read from the placed count: an early step, a macro-block
 * middle phase, or the residual tail, with cavity-fill mode inside the macro phase. Anchor kind
 * strings built by GenerateAnchors are matched by substring in Score, so renaming a family changes
 * its price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private sealed partial class CreaLikeSearchContext
    {
        // Blocchi macro da 650 mm nella fase intermedia: dopo lo scheletro iniziale e prima della coda residua.
        internal bool UseMacroBlocks(int stepIndex)
        {
            // Requires a non-early step and more remaining pieces than
            // ResidualGreedyResearchLimit. For example, with 100 pieces and a limit of 30, step 60
            // leaves 40 and is in the macro phase, while step 75 leaves 25 and is not.
            return !context.IsEarlyStep(stepIndex) && context.pieces.Count - stepIndex > context.ResidualGreedyResearchLimit();
        }

        internal double MacroUsedArea(Rect bounds)
        {
            // The macro window spans the full strip height from GetMacroBlockStart to
            // GetMacroBlockEnd; negative heights count as zero, so a shared width of 150 on a
            // 200-high rectangle gives 30000.
            double start = GetMacroBlockStart();
            return ComputeHorizontalOverlap654(bounds, new Rect(start, 0, GetMacroBlockEnd() - start, context.height)) * Math.Max(0, bounds.Height);
        }

        internal bool UseCavityFill(int stepIndex)
        {
            // Score recomputes this same 0.72 test for its cavityPhase flag, so changing the
            // threshold here means changing it there too.
            return UseMacroBlocks(stepIndex) && MeasureCurrentMacroBlockFill() < 0.72;
        }

        internal bool IncludeSmallPatchWindow(IsoPiece piece)
        {
            // The mean covers every entry in metrics, not just unplaced pieces, and is recomputed
            // on each call. A mean area of 10000 admits pieces up to 8500, and any piece shorter
            // than 35% of the strip height qualifies regardless of area.
            return metrics[piece].Area
                <= metrics.Values.Select(m => m.Area).DefaultIfEmpty(0).Average() * 0.85 ||
                metrics[piece].Height < context.height * 0.35;
        }

        internal bool TryCreateCandidateBounds(
            ExperimentalKernelPlacement candidate,
            out Rect candidateBounds)
        {
            // The out value is assigned even when the method returns false.
            candidateBounds = context.PlacementBounds(candidate);
            // Bounds may overshoot the top or bottom edge by up to 0.25 before rejection, and this
            // cheap test runs before the validator so that out-of-strip candidates are not
            // counted.
            if (candidateBounds.IsEmpty ||
                candidateBounds.Top < -0.250001 ||
                candidateBounds.Bottom > context.height + 0.250001)
                return false;
            // kernelTests counts only candidates that reach the validator.
            kernelTests++;
            return !context.options.KernelCandidateValidator(
                candidate, placed).IsInvalid;
        }

        internal IEnumerable<IsoPiece> OrderRemainingPieces()
        {
            // The unplaced list keeps the order of context.pieces, which decides ties in the sorts
            // below; placed.Count serves as the step index for every phase test.
            var unplaced = context.pieces.Where(piece => !placedPieces.Contains(piece)).ToList();
            bool earlyPhase = context.IsEarlyStep(placed.Count);
            bool macroBlockPhase = UseMacroBlocks(placed.Count);
            bool cavityMode = UseCavityFill(placed.Count);

            // The macro branch is checked before the reference-order branch, so it overrides that
            // order. Groups are appended in priority order, and Distinct keeps first occurrences,
            // so a piece that is both hard and slender takes only its skeleton slot. The raw total
            // is at most 21 (7+6+5+3) against a cap of 20, or 25 (7+8+7+3) against 24 in cavity
            // mode.
            if (macroBlockPhase && unplaced.Count > 18)
            {
                var ordered = new List<IsoPiece>();
                int skeletonCount = 7;
                int frontierCount = cavityMode ? 7 : 5;
                int smallPatchCount = cavityMode ? 8 : 6;
                int slenderCount = 3;
                ordered.AddRange(unplaced.OrderByDescending(piece =>
                    metrics[piece].Difficulty).Take(skeletonCount));
                ordered.AddRange(unplaced.Where(IncludeSmallPatchWindow).OrderBy(piece =>
                    metrics[piece].Area).Take(smallPatchCount));
                // Frontier picks are the pieces whose height is closest to 48% of the strip
                // height, with larger area breaking ties.
                ordered.AddRange(unplaced.OrderBy(piece =>
                    Math.Abs(metrics[piece].Height - context.height * 0.48))
                    .ThenByDescending(piece => metrics[piece].Area)
                    .Take(frontierCount));
                ordered.AddRange(unplaced.OrderByDescending(piece =>
                    metrics[piece].Slender).Take(slenderCount));
                return ordered.Distinct().Take(
                    cavityMode ? 24 : 20)
                    .ToList();
            }

            // Pieces are sorted by ReferenceRank, then by descending Difficulty. With 18 or fewer
            // left, the full ordering is returned.
            if (useCreaReferenceOrder)
            {
                var ordered = unplaced
                    .OrderBy(piece => metrics[piece].ReferenceRank)
                    .ThenByDescending(piece => metrics[piece].Difficulty)
                    .ToList();
                if (unplaced.Count <= 18)
                    return ordered;

                // Early on, 14 rank anchors and 4 hard pieces give at most 18 before the cap of
                // 16. Later, 20 anchors, 6 hard pieces and the 6 smallest by area give at most 32
                // before the cap of 26.
                var hybrid = new List<IsoPiece>();
                int anchorCount = earlyPhase ? 14 : 20;
                int difficultyCount = earlyPhase ? 4 : 6;
                int smallPatchCount = earlyPhase
                    ? 0
                    : 6;
                hybrid.AddRange(ordered.Take(anchorCount));
                hybrid.AddRange(unplaced.OrderByDescending(piece =>
                    metrics[piece].Difficulty).Take(difficultyCount));
                if (smallPatchCount > 0)
                    hybrid.AddRange(unplaced.OrderBy(piece =>
                        metrics[piece].Area).Take(smallPatchCount));
                return hybrid.Distinct().Take(
                    earlyPhase ? 16 : 26).ToList();
            }

            // Without reference order, a small tail is tried whole, hardest first.
            if (unplaced.Count <= 18)
                return unplaced.OrderByDescending(piece =>
                    metrics[piece].Difficulty).ToList();

            int skeleton = earlyPhase
                ? 7
                : 9;
            // In the early phase the small-patch quota is 10% of the unplaced count, rounded up
            // and clamped to 3..7: 25 unplaced give 3, 45 give 5, 100 give 7.
            int smallPatch = earlyPhase
                ? Math.Max(3, Math.Min(7,
                    (int)Math.Ceiling(unplaced.Count * 0.1)))
                : 6;
            int slender = earlyPhase
                ? 3
                : 4;

            var result = new List<IsoPiece>();
            result.AddRange(unplaced.OrderByDescending(piece =>
                metrics[piece].Difficulty).Take(skeleton));
            result.AddRange(unplaced.OrderByDescending(piece =>
                metrics[piece].Slender).Take(slender));
            if (smallPatch > 0)
            {
                var earlySmallCandidates = unplaced
                    .Where(IncludeSmallPatchWindow)
                    .OrderBy(piece => metrics[piece].Area)
                    .Take(smallPatch)
                    .ToList();
                if (earlyPhase)
                {
                    // patch636EarlySmallWindowPieces accumulates only early-phase small-window
                    // picks.
                    patch636EarlySmallWindowPieces +=
                        earlySmallCandidates.Count;
                }
                result.AddRange(earlySmallCandidates);
            }

            // Skeleton picks come first, then slender ones, then small patches, so duplicates keep
            // their earliest group and the cap trims small patches first.
            return result.Distinct().Take(
                earlyPhase ? 16 : 18).ToList();
        }

        internal List<(double X, double Y, string Kind)> GenerateAnchors(
            PolygonNesting.PreparedPolygon variant)
        {
            // gap is the clearance added beside and between placements; bottom puts the piece's
            // lower edge flush with the strip bottom, and y = 0 is flush with the top.
            double gap = context.MinimumRealNormRequirement();
            var local = GetCoreGeometryBounds651(variant);
            double frontier = GetPlacedRight();
            double localHeight = local.Height;
            bool useSkeletonFrontier = context.IsEarlyStep(placed.Count);
            var anchors = new List<(double X, double Y, string Kind)>();
            var anchorScope = new AnchorGenerationScope { localHeight = localHeight, local = local, anchors = anchors, owner = this };
            double y = 0;
            double bottom = Math.Max(0, context.height - localHeight);

            // With nothing placed, only the two left-corner seeds are offered.
            if (placed.Count == 0)
            {
                AddAnchor(0, bottom, "seed-bottom");
                AddAnchor(0, y, "seed-top");
                return anchors;
            }

            if (useSkeletonFrontier)
            {
                // Early anchors straddle the current frontier. With frontier 1000 and width 400, x
                // = 740, 840 and 920 all start at or before 1001 while ending past it, so they are
                // skeleton-frontier; 1000 + gap is new once gap exceeds 1.
                foreach (double x in new[]
                {
                    Math.Max(0, frontier - local.Width * 0.65),
                    Math.Max(0, frontier - local.Width * 0.40),
                    Math.Max(0, frontier - local.Width * 0.20),
                    frontier + gap
                })
                {
                    string family = x + local.Width <= frontier + 1
                        ? "skeleton-overlap"
                        : x <= frontier + 1
                            ? "skeleton-frontier"
                            : "new";
                    AddAnchor(x, y, family + "-top");
                    AddAnchor(x, bottom, family + "-bottom");
                }

                // Up to the four placements with the largest right edge get anchors that overlap
                // 35% of the piece width back from their right edge, plus anchors one gap past it.
                var frontierPlacements = placed
                    .Select(context.PlacementBounds)
                    .Where(b => !b.IsEmpty)
                    .OrderByDescending(b => b.Right)
                    .Take(4)
                    .ToList();
                foreach (var bounds in frontierPlacements)
                {
                    AddAnchor(Math.Max(0, bounds.Right - local.Width * 0.35),
                        y, "skeleton-frontier-top");
                    AddAnchor(Math.Max(0, bounds.Right - local.Width * 0.35),
                        bottom, "skeleton-frontier-bottom");
                    AddAnchor(bounds.Right + gap, y, "new-top");
                    AddAnchor(bounds.Right + gap, bottom, "new-bottom");
                }

                // Early cavity anchors begin only after max(6, ceil(7% of all pieces)) placements,
                // for example 14 with 200 pieces.
                int minimumPlacedForCavity = Math.Max(
                    6, (int)Math.Ceiling(context.pieces.Count * 0.07));
                if (placed.Count >= minimumPlacedForCavity)
                {
                    var cavityPlacements = placed
                        .Select(context.PlacementBounds)
                        .Where(b => !b.IsEmpty)
                        .OrderByDescending(b => b.Right)
                        .Take(8)
                        .ToList();
                    foreach (var bounds in cavityPlacements)
                    {
                        // Each of up to eight rightmost placements yields 4 x by 3 y positions:
                        // aligned right, aligned left, centered, or one gap to the left, and one
                        // gap above, one gap below (clamped to bottom), or vertically centered.
                        double[] xValues =
                        {
                            Math.Max(0, bounds.Right - local.Width),
                            Math.Max(0, bounds.Left),
                            Math.Max(0, bounds.Left + bounds.Width * 0.5 - local.Width * 0.5),
                            Math.Max(0, bounds.Left - local.Width - gap)
                        };
                        double[] yValues =
                        {
                            Math.Max(0, bounds.Top - localHeight - gap),
                            Math.Min(bottom, bounds.Bottom + gap),
                            Math.Max(0, bounds.Top + bounds.Height * 0.5 - localHeight * 0.5)
                        };
                        foreach (double x in xValues)
                        {
                            foreach (double yy in yValues)
                            {
                                string family = x + local.Width <= frontier + 1
                                    ? "early-cavity"
                                    : x <= frontier + 1
                                        ? "early-frontier"
                                        : "new";
                                AddAnchor(x, yy, family);
                            }
                        }
                    }
                }

                return anchors;
            }

            // Past the early phase, macro anchors are added first, then edge and per-placement
            // anchors in every case.
            bool macroBlockPhase = UseMacroBlocks(placed.Count);
            bool cavityMode = UseCavityFill(placed.Count);
            double macroStart = GetMacroBlockStart();
            double macroEnd = GetMacroBlockEnd();

            if (macroBlockPhase)
            {
                // Positions run from the block start, right-aligned to the block end, three
                // interior centers, and two overlaps of the frontier.
                double[] macroX =
                {
                    macroStart,
                    Math.Max(0, macroEnd - local.Width),
                    Math.Max(0, macroStart + 162.5 - local.Width * 0.5),
                    Math.Max(0, macroStart + 325 - local.Width * 0.5),
                    Math.Max(0, macroStart + 487.5 - local.Width * 0.5),
                    Math.Max(0, frontier - local.Width * 0.65),
                    Math.Max(0, frontier - local.Width * 0.25)
                };
                double[] macroY =
                {
                    y,
                    bottom,
                    Math.Max(0, context.height * 0.25 - localHeight * 0.5),
                    Math.Max(0, context.height * 0.50 - localHeight * 0.5),
                    Math.Max(0, context.height * 0.75 - localHeight * 0.5)
                };
                foreach (double x in macroX)
                {
                    foreach (double yy in macroY)
                    {
                        // Anchors whose piece would end more than 0.5 past the block end are
                        // skipped; "macro-fill" earns a larger Score bonus than "macro".
                        if (x + local.Width > macroEnd + 0.5) continue;
                        AddAnchor(x, yy, cavityMode ? "macro-fill" : "macro");
                    }
                }
            }

            // The x values are 0, flush left of the frontier, half over it, and one gap past it;
            // only x strictly beyond the frontier counts as new.
            foreach (double x in new[]
            {
                0,
                Math.Max(0, frontier - local.Width),
                Math.Max(0, frontier - local.Width * 0.5),
                frontier + gap
            })
            {
                AddAnchor(x, y, x > frontier ? "new-top" : "edge-top");
                AddAnchor(x, bottom, x > frontier ? "new-bottom" : "edge-bottom");
            }

            var boundsList = placed.Select(context.PlacementBounds)
                .Where(b => !b.IsEmpty).ToList();
            // Placements are ordered by their area inside the macro window, then by right edge,
            // even outside the macro phase. Each placement yields 25 anchors, so up to 900 in the
            // macro phase.
            foreach (var bounds in boundsList
                .OrderByDescending(MacroUsedArea)
                .ThenByDescending(b => b.Right)
                .Take(macroBlockPhase ? 36 : 24))
            {
                double[] xValues =
                {
                    Math.Max(0, bounds.Left),
                    Math.Max(0, bounds.Right - local.Width),
                    Math.Max(0, bounds.Left - local.Width - gap),
                    bounds.Right + gap,
                    Math.Max(0, bounds.Left + bounds.Width * 0.5 - local.Width * 0.5)
                };
                double[] yValues =
                {
                    y,
                    bottom,
                    Math.Max(0, bounds.Top - localHeight - gap),
                    Math.Min(bottom, bounds.Bottom + gap),
                    Math.Max(0, bounds.Top + bounds.Height * 0.5 - localHeight * 0.5)
                };

                foreach (double x in xValues)
                {
                    foreach (double yy in yValues)
                    {
                        // The same three-way classification as the early phase: wholly before the
                        // frontier is cavity, starting at it is frontier, beyond it is new.
                        string family = x + local.Width <= frontier + 1
                            ? "cavity"
                            : x <= frontier + 1 ? "frontier" : "new";
                        AddAnchor(x, yy, family);
                    }
                }
            }

            return anchors;

            // L'ancora e' l'angolo in alto a sinistra del pezzo: AnchorGenerationScope la porta nel materasso e la rende offset.
            void AddAnchor(double x, double yy, string kind) => anchorScope.AddAnchor(x, yy, kind);
        }

        internal double MeasureBounds(Rect candidateBounds, out double overlapPotential)
        {
            double legacyEdge = 0;
            overlapPotential = 0;
            // Contacts are counted against every placement, so cost grows with the placed count.
            foreach (var anotherPlacement in placed)
            {
                var fixedBounds = context.PlacementBounds(anotherPlacement);
                if (fixedBounds.IsEmpty) continue;

                double overlapY = ComputeVerticalOverlap654(candidateBounds, fixedBounds);
                double overlapX = ComputeHorizontalOverlap654(candidateBounds, fixedBounds);
                // A side contact needs more than 8 of vertical overlap and facing edges within
                // 1.2; it adds that overlap capped at 110, so touching along 200 adds 110.
                if (overlapY > 8 &&
                    (Math.Abs(candidateBounds.Left - fixedBounds.Right) <= 1.2 ||
                     Math.Abs(candidateBounds.Right - fixedBounds.Left) <= 1.2))
                    legacyEdge += Math.Min(110, overlapY);

                // A top or bottom contact uses the horizontal overlap capped at 90 and weighted by
                // 0.85, for at most 76.5 per neighbour.
                if (overlapX > 8 &&
                    (Math.Abs(candidateBounds.Top - fixedBounds.Bottom) <= 1.2 ||
                     Math.Abs(candidateBounds.Bottom - fixedBounds.Top) <= 1.2))
                    legacyEdge += Math.Min(90, overlapX) * 0.85;

                // overlapPotential rewards boxes that intersect or nest by more than 5 on both
                // axes, up to 160 per neighbour.
                if (overlapX > 5 && overlapY > 5)
                    overlapPotential += Math.Min(160, overlapX + overlapY);
            }

            return legacyEdge;
        }

        internal double Score(
            IsoPiece piece,
            Rect candidateBounds,
            string anchorKind,
            int stepIndex)
        {
            double frontier = GetPlacedRight();
            double usedRight = Math.Max(frontier, candidateBounds.Right);
            double frontierWaste = Math.Max(0, candidateBounds.Right - frontier);
            double artificialGap = Math.Max(0, candidateBounds.Left - frontier);
            bool top = candidateBounds.Top <= 0.75;
            bool bottom = candidateBounds.Bottom >= context.height - 0.75;
            bool withinFrontier = candidateBounds.Right <= frontier + 1;
            bool earlyPhase = context.IsEarlyStep(stepIndex);
            bool macroBlockPhase = UseMacroBlocks(stepIndex);
            double macroStart = GetMacroBlockStart();
            double macroEnd = GetMacroBlockEnd();
            double macroFillRatio = macroBlockPhase ? MeasureCurrentMacroBlockFill() : 1;
            bool cavityPhase = macroBlockPhase && macroFillRatio < 0.72;
            bool inMacroBlock = !macroBlockPhase ||
                candidateBounds.Right <= macroEnd + 0.5;
            double legacyEdge = MeasureBounds(candidateBounds, out double overlapPotential);
            // Overlap counts for only 35% once the candidate ends past the frontier.
            if (!withinFrontier) overlapPotential *= 0.35;

            // Kinds are parsed by substring, so "skeleton-frontier-top" is both frontier and edge,
            // "seed-bottom" is edge, and no macro kind is edge.
            bool isCavity = anchorKind.IndexOf("cavity",
                StringComparison.OrdinalIgnoreCase) >= 0;
            bool isFrontier = anchorKind.IndexOf("frontier",
                StringComparison.OrdinalIgnoreCase) >= 0;
            bool isNew = anchorKind.StartsWith("new", StringComparison.Ordinal);
            bool isEdge =
                anchorKind.IndexOf("top", StringComparison.OrdinalIgnoreCase) >= 0 ||
                anchorKind.IndexOf("bottom", StringComparison.OrdinalIgnoreCase) >= 0;
            // The contact threshold is 22% of the candidate height clamped to 45..140; a 300-high
            // candidate needs 66.
            bool contactRich = legacyEdge >= Math.Max(
                45, Math.Min(140, candidateBounds.Height * 0.22));
            if (contactRich) contactRichRawCandidates++;
            double edgeBalanceCost = 0;
            // After step 8, a side that already has more than two selections beyond the other
            // costs 250 extra when the candidate touches it.
            if (stepIndex > 8)
            {
                if (edgeTopSelected > edgeBottomSelected + 2 && top)
                    edgeBalanceCost += 250;
                if (edgeBottomSelected > edgeTopSelected + 2 && bottom)
                    edgeBalanceCost += 250;
            }

            if (earlyPhase)
            {
                if (isCavity) earlyCavityCandidates++;
                // The cavity quota is ceil((step+1)×rate) with rate 0.18 while the step is below
                // max(16, 22% of pieces), else 0.28. At step 9 with 100 pieces the limit is 22, so
                // the quota is ceil(1.8) = 2.
                int desiredCavity = Math.Max(
                    1,
                    (int)Math.Ceiling(Math.Max(1, stepIndex + 1) *
                        (stepIndex < Math.Max(16, context.pieces.Count * 0.22) ? 0.18 : 0.28)));
                bool cavityQuotaReached = isCavity && cavitySelected >= desiredCavity;
                bool isCavityCandidate = isCavity && contactRich && !cavityQuotaReached;
                bool isSmallWindow = IncludeSmallPatchWindow(piece);
                bool smallWindowFrontier = isSmallWindow &&
                    placed.Count >= Math.Max(4, (int)Math.Ceiling(
                        context.pieces.Count * 0.045)) &&
                    candidateBounds.Right <= Math.Max(
                        frontier + 1,
                        Math.Min(2800, frontier + 900)) &&
                    (withinFrontier || isCavity || isFrontier || contactRich);
                double largeNewPatchPenalty = isSmallWindow && isNew && !contactRich &&
                    candidateBounds.Right > frontier + 60 ? 9000 : 0;
                if (largeNewPatchPenalty > 0) patch636SmallNewPenalized++;

                // In the early phase, staying within 18 of the frontier is priced at 1200, 9000 or
                // 52000, while extending beyond it costs nothing here. This drives early pieces to
                // push the frontier forward.
                double gapCost = frontierWaste < 18 ? smallWindowFrontier ? 1200
                    : isCavityCandidate ? 9000
                    : 52000 : 0;
                // wasteCost measures distance from a target extension: 20% of width clamped to
                // 35..260 for small-window frontier pieces, else 62% clamped to 115..620. A
                // 400-wide ordinary candidate targets 248, and extending 300 costs 52×56 = 2912.
                double waste = smallWindowFrontier
                    ? Math.Min(260, Math.Max(35, candidateBounds.Width * 0.20))
                    : Math.Min(620, Math.Max(115, candidateBounds.Width * 0.62));
                double wasteCost = Math.Abs(frontierWaste - waste) *
                    (smallWindowFrontier ? 12
                    : isCavityCandidate ? 32
                    : 56);
                double extraCost = cavityQuotaReached ? 26000 + cavitySelected * 1200.0 : 0;
                double anchorCost = isCavityCandidate ? 4200
                    : isCavity ? 950
                    : isFrontier ? 3600
                    : isNew ? 2400
                    : anchorKind.StartsWith("skeleton-overlap",
                        StringComparison.Ordinal) ? 2000
                    : 0;
                double edgePriceCost = (top || bottom) && contactRich ? 1150 : 0;
                double patchEdgePenalty = isEdge && !isCavity && !contactRich &&
                    placed.Count >= 8 ? 2400 : 0;
                if (patchEdgePenalty > 0) edgeOnlyRawPenalized++;
                double asymmetricCost = smallWindowFrontier
                    ? 5200 + Math.Min(1800, legacyEdge * 7.5 +
                        overlapPotential * 1.5)
                    : 0;
                // usedRight×148 dominates, and contacts, overlap and anchor family then adjust
                // among candidates with similar reach.
                return usedRight * 148 + wasteCost + gapCost +
                    extraCost + edgeBalanceCost +
                    patchEdgePenalty + largeNewPatchPenalty -
                    legacyEdge * 21 - overlapPotential * 5 -
                    anchorCost - edgePriceCost - asymmetricCost;
            }

            // The late quota is max(2, ceil((step+1)×0.34)), for example 8 at step 20; a cavity
            // anchor at or over quota drops from 3600 to 650.
            bool cavityQuotaReachedLarge = isCavity && !(
                cavitySelected < Math.Max(2, (int)Math.Ceiling(
                    (stepIndex + 1) * 0.34)));
            double anchorCostLarge = isCavity && !cavityQuotaReachedLarge ? 3600
                : isCavity ? 650
                : isFrontier ? 1650
                : anchorKind.StartsWith("macro-fill", StringComparison.Ordinal) ? 2400
                : anchorKind.StartsWith("macro", StringComparison.Ordinal) ? 1350
                : anchorKind.StartsWith("edge", StringComparison.Ordinal) ? 120
                : 0;
            double edgePriceCostLarge = (top || bottom) && contactRich ? 650 : 0;
            double patchEdgePenaltyLarge = isEdge && !isCavity && !contactRich ? 2100 : 0;
            // edgeOnlyRawPenalized also counts cavity candidates over quota, so one candidate can
            // add two.
            if (cavityQuotaReachedLarge) edgeOnlyRawPenalized++;
            if (patchEdgePenaltyLarge > 0) edgeOnlyRawPenalized++;
            // A jump past the frontier larger than max(90, 42% of width) without contact costs 15
            // per unit, capped at 9000.
            double bigFrontierWaste = !withinFrontier &&
                frontierWaste > Math.Max(90, candidateBounds.Width * 0.42) &&
                !contactRich ? Math.Min(9000, frontierWaste * 15) : 0;
            // Leaving a gap after the frontier costs 950 plus 8 per unit, so a gap of 10 costs
            // 1030.
            double artificialGapCost = artificialGap > 1 ? 950 + artificialGap * 8 : 0;

            double skeletonOpenVentPenalty = 0;
            double macroBonus = 0;
            if (macroBlockPhase)
            {
                var macroWindow = new Rect(
                    macroStart, 0, macroEnd - macroStart, context.height);
                double overWidth = ComputeHorizontalOverlap654(candidateBounds, macroWindow);
                // macroContainedRatio is the share of the candidate's width inside the block
                // window, and zero for near-zero width to avoid dividing by it.
                double macroContainedRatio = candidateBounds.Width <= 0.001
                    ? 0
                    : overWidth / candidateBounds.Width;
                if (cavityPhase)
                {
                    // While filling cavities, candidates outside the block or less than 40% inside
                    // pay 4200 plus 28 per unit of overhang past the block end.
                    if (!inMacroBlock || macroContainedRatio < 0.40)
                    {
                        skeletonOpenVentPenalty += 4200 +
                            Math.Max(0, candidateBounds.Right - macroEnd) * 28;
                    }

                    if (isNew)
                        skeletonOpenVentPenalty += 2600;
                    macroBonus += macroContainedRatio * 1800;
                    if (top || bottom)
                        macroBonus += 700;
                }
                else
                {
                    // Outside cavity mode the fill is at least 0.72, so the bonus is (1.44 −
                    // fill)×500; a fill of 0.9 gives 270.
                    macroBonus += Math.Max(0, 0.72 - Math.Abs(macroFillRatio - 0.72)) * 500;
                }
            }

            // usedRight×100000 outweighs every other term, so the remaining terms mainly rank
            // candidates with equal reach; Right×3 and Bottom×0.12 act as final tie-breakers.
            return
                usedRight * 100000 +
                frontierWaste * 3600 +
                artificialGapCost +
                bigFrontierWaste +
                patchEdgePenaltyLarge +
                skeletonOpenVentPenalty +
                candidateBounds.Right * 3 +
                candidateBounds.Bottom * 0.12 +
                edgeBalanceCost -
                legacyEdge * 24 -
                overlapPotential * 7 -
                anchorCostLarge -
                edgePriceCostLarge -
                macroBonus;
        }
    }
}
