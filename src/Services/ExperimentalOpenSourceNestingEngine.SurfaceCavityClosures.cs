/*
 * Nested scope classes of the nesting engine hold the working state for greedy placement into a
 * strip that is areaHeight tall and grows to the right. ReferenceRecipeBuildScope commits one
 * variant at a time: it places it, checks its bounds against the strip, runs the kernel validator,
 * then records it. SurfaceCavityScope searches in two phases. It first scores many positions for a
 * shortlist of pieces from their plain rectangles, then places and kernel-validates only the
 * best-scoring ones and rescores them on their real bounds. TryPlaceBest only reports its choice;
 * nothing in these methods adds the choice to bounds or builtPlacements.
 */
using System.Text.Json;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private sealed partial class ReferenceRecipeBuildScope
    {
        /// <summary>
        /// Returns false without recording anything if time has run out, the placed bounds leave
        /// the strip, or the kernel validator reports the placement invalid. Only the left, top and
        /// bottom edges are tested here; no right-side limit applies.
        /// </summary>
        public bool TryCommitVariant(FastPhysical653Variant variant, double x, double y, bool fallbackCommit, ref SlotBlockSearch slotContext)
        {
            // Expiry is checked before any counter changes, so a timed-out call leaves the
            // statistics untouched.
            if (isExpired())
            {
                return false;
            }
            ExperimentalKernelPlacement placement = PlaceFastPhysicalVariant656(variant, x, y);
            Rect rect = boundsProvider(placement);
            // Counts every attempted placement, including those rejected just below.
            localGenerated++;
            // Tolerance example: with borderTol 0.5 and areaHeight 1000, a Bottom of 1000.4 passes
            // and a Bottom of 1000.6 is rejected.
            if (rect.IsEmpty || rect.Left < -borderTol || rect.Top < -borderTol || rect.Bottom > areaHeight + borderTol)
            {
                localKernelRejects++;
                return false;
            }
            localKernelTests++;
            // The validator sees only the placements already committed in built, so the candidate
            // is never tested against itself.
            if (kernelValidator(placement, built).IsInvalid)
            {
                localKernelRejects++;
                return false;
            }
            // built and builtBounds are appended together on success only, which keeps them
            // index-aligned.
            built.Add(placement);
            builtBounds.Add(rect);
            placedPieces.Add(slotContext.slot.Piece);
            if (fallbackCommit)
            {
                // fallbackCommit only affects this counter and has no effect on placement.
                localFallbackMoves++;
            }
            return true;
        }

        /// <summary>
        /// Membership is by piece, so once a piece is committed through any slot, every slot naming
        /// that piece reports it placed.
        /// </summary>
        public bool IsSlotPieceUnplaced(ReferenceRecipe656Slot slot)
        {
            return !placedPieces.Contains(slot.Piece);
        }
    }

    private sealed partial class ColumnBlockPlanScope
    {
        public double areaHeight;
        public List<ExperimentalOpenSourceNestingEngine.ColumnBlock652Record> records;
        public List<ExperimentalOpenSourceNestingEngine.ColumnBlock652Record> largeQueue;
    }

    private sealed class SurfaceCavityScope
    {
        public List<Rect> bounds;
        public double borderTol;
        public double areaHeight;
        public List<IsoPiece> remaining;
        public Dictionary<IsoPiece, int> rank;
        public Dictionary<IsoPiece, List<FastPhysical653Variant>> recordsByPiece;
        public Func<bool> isExpired;
        public double softRightLimit;
        public double preferRightLimit;
        public List<ExperimentalKernelPlacement> builtPlacements;
        public Func<ExperimentalKernelPlacement, Rect> boundsProvider;
        public int localGeneratedCandidates;
        public int localKernelRejects;
        public int localKernelTests;
        public Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator;
        /// <summary>
        /// Incremented for every validated candidate that stays within the current right edge, not
        /// only for the one finally chosen.
        /// </summary>
        public int insideCurrent;

        /// <summary>
        /// Sums contact rewards over all placed rectangles, plus bonuses for touching the strip
        /// borders. Example: candidate (100,0,50,200) beside other (0,0,100,300) gives gapX 0 and
        /// overlapY 200, so it adds 200*2.2=440. gapY is 200 and overlapX is 0, so neither of the
        /// next two terms applies. Top 0 within borderTol then adds min(50,360)*0.9=45, for 485.
        /// </summary>
        public double ScoreContact(Rect candidate)
        {
            double score = 0.0;
            foreach (Rect other in this.bounds)
            {
                double overlapX = Math.Max(0.0, Math.Min(candidate.Right, other.Right) - Math.Max(candidate.Left, other.Left));
                double overlapY = Math.Max(0.0, Math.Min(candidate.Bottom, other.Bottom) - Math.Max(candidate.Top, other.Top));
                double gapX = Math.Min(Math.Abs(candidate.Left - other.Right), Math.Abs(candidate.Right - other.Left));
                double gapY = Math.Min(Math.Abs(candidate.Top - other.Bottom), Math.Abs(candidate.Bottom - other.Top));
                // Side contact needs edges within 2 units and more than 15 units of shared height;
                // the shared length is capped at 420.
                if (gapX <= 2.0 && overlapY > 15.0)
                {
                    score += Math.Min(overlapY, 420.0) * 2.2;
                }

                if (gapY <= 2.0 && overlapX > 15.0)
                {
                    score += Math.Min(overlapX, 420.0) * 1.4;
                }

                // Overlapping boxes add area/1000, capped at 180; a 30×20 overlap adds 0.6.
                if (overlapX > 0.0 && overlapY > 0.0)
                {
                    score += Math.Min(overlapX * overlapY / 1000.0, 180.0);
                }
            }

            if (candidate.Left <= this.borderTol)
            {
                score += Math.Min(candidate.Height, 360.0) * 1.2;
            }

            if (candidate.Top <= this.borderTol || Math.Abs(candidate.Bottom - this.areaHeight) <= this.borderTol)
            {
                score += Math.Min(candidate.Width, 360.0) * 0.9;
            }

            return score;
        }

        /// <summary>
        /// Returns every remaining piece when there are at most 80 (broad) or 28. Otherwise it
        /// merges four pools in this order: best rank, gap fillers, flat pieces, large pieces.
        /// Distinct keeps each piece's first occurrence before the cap. In broad mode the pools
        /// hold up to 34+30+18+18=100 entries, trimmed to 80.
        /// </summary>
        public List<IsoPiece> SelectCandidatePieces(bool broad)
        {
            if (remaining.Count <= (broad ? 80 : 28))
            {
                return remaining.ToList();
            }

            double currentRight = (bounds.Count == 0) ? 0.0 : bounds.Max(b => b.Right);
            List<IsoPiece> byRank = remaining
                .OrderBy(p => rank.TryGetValue(p, out int pieceRank) ? pieceRank : int.MaxValue)
                .Take(broad ? 34 : 14)
                .ToList();
            List<IsoPiece> gapFillers = new List<IsoPiece>();
            if (bounds.Count > 0)
            {
                // Edge values are each placed rectangle's Left and Right plus 0 and areaHeight.
                // They are kept within the height range with tolerance, clamped to it,
                // deduplicated and sorted.
                List<double> edges = bounds.SelectMany((Rect b) => new double[2]
                {
                    b.Left,
                    b.Right
                }).Concat(new double[2]
                {
                    0.0,
                    areaHeight
                })
                    .Where(y => y >= -borderTol && y <= areaHeight + borderTol)
                    .Select(y => Math.Max(0.0, Math.Min(areaHeight, y)))
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();
                List<double> gaps = new List<double>();
                for (int i = 0; i + 1 < edges.Count; i += 1)
                {
                    double span = edges[i + 1] - edges[i];
                    // Only spans over 40 count. Edges 0,120,300 give gaps of 120 and 180.
                    if (span > 40.0)
                    {
                        gaps.Add(span);
                    }
                }

                // The six widest gaps each add up to five pieces having a variant no taller than
                // the gap plus 8, largest area first. Repeats across gaps are removed later by
                // Distinct.
                foreach (double gap in gaps.OrderByDescending(g => g).Take(6))
                {
                    gapFillers.AddRange(remaining
                        .Where(p => recordsByPiece.TryGetValue(p, out List<FastPhysical653Variant> variants) && variants.Any(r => r.Height <= gap + 8.0))
                        .OrderByDescending(p => recordsByPiece[p].Max(r => r.Area))
                        .Take(5));
                }
            }

            // A flat piece has some variant at most 48% of areaHeight tall (480 for a height of
            // 1000). These pieces are ordered by their largest area-to-width ratio.
            IEnumerable<IsoPiece> flatPieces = remaining
                .Where(p => recordsByPiece.TryGetValue(p, out List<FastPhysical653Variant> variants) && variants.Min(r => r.Height) <= areaHeight * 0.48)
                .OrderByDescending(p => recordsByPiece[p].Max(r => r.Area / Math.Max(1.0, r.Width)))
                .Take(broad ? 18 : 8);
            // Ordered by largest variant area, then by how near the narrowest width is to 8% of
            // the current right edge (at least 1). Pieces without variants score 0 here.
            IEnumerable<IsoPiece> largePieces = remaining
                .OrderByDescending(p => recordsByPiece.TryGetValue(p, out List<FastPhysical653Variant> variants) ? variants.Max(r => r.Width * r.Height) : 0.0)
                .ThenBy(p => Math.Abs((recordsByPiece.TryGetValue(p, out List<FastPhysical653Variant> variants) ? variants.Min(r => r.Width) : 0.0) - Math.Max(1.0, currentRight * 0.08)))
                .Take(broad ? 18 : 8);
            return byRank.Concat(gapFillers).Concat(flatPieces).Concat(largePieces)
                .Distinct()
                .Take(broad ? 80 : 28)
                .ToList();
        }

        /// <summary>
        /// The out values stay null/Empty and the result is false unless at least one candidate
        /// survives both the bounds check and kernel validation.
        /// </summary>
        public bool TryPlaceBest(bool broad, out IsoPiece selectedPiece, out ExperimentalKernelPlacement selectedPlacement, out Rect selectedBounds)
        {
            selectedPiece = null;
            selectedPlacement = null;
            selectedBounds = Rect.Empty;
            double currentRight = ((bounds.Count == 0) ? 0.0 : bounds.Max(b => b.Right));
            // Both branches make xAnchor equal currentRight, which is 0 when nothing is placed.
            double xAnchor = ((bounds.Count == 0) ? 0.0 : currentRight);
            List<(IsoPiece Piece, FastPhysical653Variant Variant, double X, double Y, double Score)> candidates = new List<(IsoPiece, FastPhysical653Variant, double, double, double)>();
            foreach (IsoPiece piece in SelectCandidatePieces(broad))
            {
                if (isExpired())
                {
                    break;
                }

                if (recordsByPiece.TryGetValue(piece, out List<FastPhysical653Variant> variants))
                {
                    // Tries the 2 or 3 variants whose height is closest to 48% of areaHeight,
                    // narrower ones first on ties.
                    foreach (FastPhysical653Variant variant in variants
                                 .OrderBy(r => Math.Abs(r.Height - areaHeight * 0.48))
                                 .ThenBy(r => r.Width)
                                 .Take(broad ? 3 : 2))
                    {
                        // Neighbours are ranked by right edge, capped at currentRight, plus small
                        // size bonuses; only the top 30 or 44 feed position candidates.
                        Func<Rect, double> nearness = delegate (Rect b)
                        {
                            return Math.Min(b.Right, currentRight) + b.Width * 0.2 + b.Height * 0.05;
                        };
                        List<Rect> nearBounds = bounds.OrderByDescending(nearness).Take(broad ? 44 : 30).ToList();
                        // Fixed x choices are the origin, ending exactly at currentRight,
                        // overlapping it by two-thirds or one-third of the width, and starting at
                        // currentRight. Each neighbour adds abutting, aligned, centred and
                        // half-overlapping offsets on both axes.
                        List<double> xCandidates = new List<double>
                        {
                            0.0,
                            Math.Max(0.0, currentRight - variant.Width),
                            Math.Max(0.0, currentRight - variant.Width * 0.66),
                            Math.Max(0.0, currentRight - variant.Width * 0.33),
                            currentRight
                        };
                        List<double> yCandidates = new List<double>
                        {
                            0.0,
                            Math.Max(0.0, areaHeight - variant.Height),
                            Math.Max(0.0, (areaHeight - variant.Height) * 0.5)
                        };
                        foreach (Rect near in nearBounds)
                        {
                            xCandidates.Add(near.Left);
                            xCandidates.Add(near.Right);
                            xCandidates.Add(near.Left - variant.Width);
                            xCandidates.Add(near.Right - variant.Width);
                            xCandidates.Add(near.Left + (near.Width - variant.Width) * 0.5);
                            xCandidates.Add(near.Right - variant.Width * 0.5);
                            yCandidates.Add(near.Top);
                            yCandidates.Add(near.Bottom);
                            yCandidates.Add(near.Top - variant.Height);
                            yCandidates.Add(near.Bottom - variant.Height);
                            yCandidates.Add(near.Top + (near.Height - variant.Height) * 0.5);
                            yCandidates.Add(near.Bottom - variant.Height * 0.5);
                        }

                        // y values whose bottom would pass the strip are dropped before the helper
                        // call. The helper receives a cap (60/42 for x, 52/38 for y) and an
                        // anchor.
                        List<double> xs = BuildFocusedProjectionValues656(xCandidates, broad ? 60 : 42, xAnchor);
                        List<double> ys = BuildFocusedProjectionValues656(yCandidates.Where(yValue => yValue + variant.Height <= areaHeight + borderTol), broad ? 52 : 38, areaHeight * 0.5);
                        List<(double X, double Y, double Score)> positions = new List<(double, double, double)>();
                        foreach (double x in xs)
                        {
                            // Positions whose right edge passes softRightLimit plus tolerance are
                            // skipped before scoring.
                            if (x + variant.Width > softRightLimit + borderTol)
                            {
                                continue;
                            }

                            foreach (double y in ys)
                            {
                                if (y + variant.Height <= areaHeight + borderTol)
                                {
                                    Rect rect = new Rect(x, y, variant.Width, variant.Height);
                                    double right = Math.Max(currentRight, rect.Right);
                                    double contact = ScoreContact(rect);
                                    double overflowPenalty = Math.Max(0.0, right - preferRightLimit) * 26000.0;
                                    double rankPenalty = (rank.TryGetValue(piece, out var pieceRank) ? ((double)pieceRank * 4.0) : 999.0);
                                    double centerPenalty = Math.Abs((rect.Top + rect.Bottom) * 0.5 - areaHeight * 0.5) * 0.05;
                                    // Right extent dominates at 10000 per unit, so growing the
                                    // strip by 1 unit costs as much as about 47.6 units of contact
                                    // score (47.6*210). Overflow past preferRightLimit adds 26000
                                    // per unit. Unranked pieces pay 999.
                                    double score = right * 10000.0 + rect.Left * 4.0 + centerPenalty + overflowPenalty + rankPenalty - contact * 210.0;
                                    positions.Add((x, y, score));
                                }
                            }
                        }

                        // Keeps the 16 (or 24 in broad mode) best-scoring positions per variant
                        // for the validation phase.
                        candidates.AddRange(positions
                            .OrderBy(p => p.Score)
                            .Take(broad ? 24 : 16)
                            .Select(p => (piece, variant, p.X, p.Y, p.Score)));
                    }
                }
            }

            // Caps how many candidates are placed and validated: 360/720, dropping to 240/480 once
            // 20 placements exist.
            int limit = (broad ? ((builtPlacements.Count >= 20) ? 480 : 720) : ((builtPlacements.Count >= 20) ? 240 : 360));
            double bestScore = double.PositiveInfinity;
            foreach (var candidate in candidates.OrderBy(c => c.Score).Take(limit))
            {
                if (isExpired())
                {
                    break;
                }

                ExperimentalKernelPlacement placement = PlaceFastPhysicalVariant656(candidate.Variant, candidate.X, candidate.Y);
                Rect placed = boundsProvider(placement);
                localGeneratedCandidates++;
                // Unlike the estimate, this uses the real placed bounds and also enforces
                // softRightLimit.
                if (placed.IsEmpty || placed.Left < -borderTol || placed.Top < -borderTol || placed.Bottom > areaHeight + borderTol || placed.Right > softRightLimit + borderTol)
                {
                    localKernelRejects++;
                    continue;
                }

                localKernelTests++;
                if (kernelValidator(placement, builtPlacements).IsInvalid)
                {
                    localKernelRejects++;
                    continue;
                }

                double right = Math.Max(currentRight, placed.Right);
                double contact = ScoreContact(placed);
                double overflowPenalty = Math.Max(0.0, right - preferRightLimit) * 26000.0;
                // Rescoring uses the real bounds with heavier contact weight (260), lighter rank
                // (2 per step) and no centring term.
                double rankPenalty = (rank.TryGetValue(candidate.Piece, out var pieceRank) ? ((double)pieceRank * 2.0) : 999.0);
                double score = right * 10000.0 + placed.Left * 3.0 + overflowPenalty + rankPenalty - contact * 260.0;
                if (placed.Right <= currentRight + 0.25)
                {
                    insideCurrent++;
                }

                // The 0.0001 margin keeps the earlier candidate on near-ties, and earlier means
                // better by the first-phase score.
                if (score + 0.0001 < bestScore)
                {
                    bestScore = score;
                    selectedPiece = candidate.Piece;
                    selectedPlacement = placement;
                    selectedBounds = placed;
                }
            }

            return selectedPlacement != null;
        }

        /// <summary>
        /// Column width is min(0.55*areaHeight, 700), at least 1. With areaHeight 1000 the width is
        /// 550, so Left 1200 gives column 2. With areaHeight 2000 the width is 700.
        /// </summary>
        public int GetColumnIndex(Rect b)
        {
            return (int)Math.Floor(b.Left / Math.Max(1.0, Math.Min(areaHeight * 0.55, 700.0)));
        }

        public double GetColumnFillHeight(Rect b)
        {
            // Heights taller than the strip are clamped to areaHeight.
            return Math.Min(areaHeight, b.Height);
        }
    }
}
