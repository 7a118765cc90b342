/*
 * Groups pieces into fixed-width blocks by scoring fill and density, and sorts pieces into size
 * and shape classes for macro-block diagnostics. It also turns reference-layout records into
 * per-block slots and searches candidate positions for one slot. Block assignment runs through
 * AssignToBlock, which either reuses the best-scoring existing bin through TrySelectBlock or calls
 * OpenBlock. The shared assigned set stops a piece from being placed twice, and the counters
 * record reuse, new blocks and height rejects. Slot placement builds a block search order, scores
 * a grid of positions per variant and commits the cheapest through TryCommitVariant. In fallback
 * mode a final sweep past the built frontier follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private sealed partial class BlockShadowAssignmentScope
        {
            /// <summary>
            /// Span is the number of block widths the item covers, at least 1, with width and block
            /// width each floored at 1; e.g. width 1300 over blockWidth 650 gives 2, while 1301
            /// gives 3. Index is blocks.Count + 1, so block numbering starts at 1.
            /// </summary>
            internal Patch648BlockShadowBin OpenBlock(Patch648BlockShadowItem item)
            {
                int span = Math.Max(1, (int)Math.Ceiling(Math.Max(item.Width, 1f) / Math.Max(1.0f, blockWidth)));
                Patch648BlockShadowBin b = new Patch648BlockShadowBin(blocks.Count + 1, span, blockWidth, shadowScope.materialHeight);
                blocks.Add(b);
                openedBlocks++;
                return b;
            }

            internal bool TrySelectBlock(Patch648BlockShadowItem item, bool allowLoose, out Patch648BlockShadowBin selected)
            {
                // For this class type the default is null, so selected stays null when no bin
                // accepts the item; the final null check reports that.
                selected = default(Patch648BlockShadowBin);
                if (!item.FitsHeight)
                {
                    heightRejects++;
                    return false;
                }

                // Lower scores win, and a bin must pass CanAccept before it is scored at all.
                double bestScore = double.PositiveInfinity;
                foreach (Patch648BlockShadowBin b in blocks)
                {
                    if (!b.CanAccept(item, allowLoose))
                    {
                        continue;
                    }

                    double projectedFillY = b.ProjectedFillY(item);
                    double projectedDensity = b.ProjectedDensity(item);
                    // Distance from the target fill counts twice as much as distance from the
                    // target density, and Index * 0.001 breaks ties toward earlier blocks; e.g.
                    // target fill 0.95 vs projected 0.90 and target density 0.80 vs 0.70 in block
                    // 2 gives 0.2 + 0.2 + 0.002 = 0.402.
                    double score = Math.Abs(targetFillY - projectedFillY) * 4f + Math.Abs(targetDensity - projectedDensity) * 2f + (b.Index * 0.001);
                    // Overfill beyond 5% adds a steep penalty; a projected fill of 1.10 adds 10 +
                    // 0.05 * 40 = 12, which outweighs any normal fill or density term.
                    if (projectedFillY > 1.05)
                    {
                        score += 10f + (projectedFillY - 1.05) * 40f;
                    }

                    // Items wider than the bin by more than about a quarter unit are still allowed
                    // but cost 5 more.
                    if (item.Width > b.Width + 0.250001)
                    {
                        score += 5f;
                    }

                    if (score < bestScore)
                    {
                        bestScore = score;
                        selected = b;
                    }
                }

                return selected != null;
            }

            internal void AssignToBlock(Patch648BlockShadowItem item, bool preferExisting)
            {
                // Returning early keeps each piece in at most one bin when an item is offered more
                // than once.
                if (assigned.Contains(item.Piece))
                {
                    return;
                }

                // Small items and any item not flagged large are offered with allowLoose set to
                // true.
                bool isLooseTarget = item.IsSmall || !item.IsLarge;
                Patch648BlockShadowBin selected = null;
                // With preferExisting false no existing bin is considered and a new block is
                // always opened, if the height fits.
                if (preferExisting && TrySelectBlock(item, isLooseTarget, out selected) && selected != null)
                {
                    reusedBlocks++;
                }
                else
                {
                    // When preferExisting is true and the item fails the height check,
                    // heightRejects is incremented both inside TrySelectBlock and here.
                    if (!item.FitsHeight)
                    {
                        heightRejects++;
                        return;
                    }

                    selected = OpenBlock(item);
                    overflowNewBlocks++;
                }

                // Recording the piece after adding it makes later AssignToBlock calls and the
                // IsUnassigned predicates skip it.
                selected.Add(item);
                assigned.Add(item.Piece);
            }

            internal bool IsUnassignedNonSmall(Patch648BlockShadowItem r)
            {
                return !assigned.Contains(r.Piece) && !r.IsSmall;
            }

            internal bool IsUnassigned(Patch648BlockShadowItem r)
            {
                return !assigned.Contains(r.Piece);
            }

            /// <summary>
            /// Same test as IsUnassigned.
            /// </summary>
            internal bool IsNotAssigned(Patch648BlockShadowItem r)
            {
                return !assigned.Contains(r.Piece);
            }

            internal bool ReachesTargetFill(Patch648BlockShadowBin b)
            {
                return b.FillY >= targetFillY;
            }

            internal bool HasLowFill(Patch648BlockShadowBin b)
            {
                return b.FillY < lowFillRisk;
            }

            internal bool HasLowDensity(Patch648BlockShadowBin b)
            {
                return b.Density < lowDensityRisk;
            }

            internal bool IsFillRisk(Patch648BlockShadowBin b)
            {
                // A bin counts as at risk if its fill or density falls below the low thresholds,
                // or if its fill is above 1.04.
                return b.FillY < lowFillRisk || b.Density < lowDensityRisk || b.FillY > 1.04;
            }

            internal bool IsSingleLowFill(Patch648BlockShadowBin b)
            {
                // Matches bins holding zero or one piece whose fill is below the low threshold.
                return b.PieceCount <= 1 && b.FillY < lowFillRisk;
            }
        }

        /// <summary>
        /// Holds the lookups and limits shared by the macro-block classification and diagnostic
        /// predicates, so they can be passed as delegates with this state captured.
        /// </summary>
        private sealed class MacroBlockDiagnosticScope
        {
            /// <summary>
            /// CreateItem indexes this map directly, so callers check HasBestVariant first; a
            /// missing key would throw.
            /// </summary>
            public Dictionary<IsoPiece, PolygonNesting.PreparedPolygon> bestVariantByPiece;
            public double baseBlockArea;
            public HashSet<IsoPiece> anchorPieces;
            public double height;
            public int smallQuotaPerBlock;
            public Dictionary<IsoPiece, MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int>> itemByPiece;
            public Func<MacroBlockDiagnosticBin, bool> blockPredicate;
            public Func<ItemOverlap<MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int>, Rect, double>, ValueTuple<double, double>> verticalSpanSelector;

            internal bool HasBestVariant(IsoPiece piece)
            {
                return piece != null && bestVariantByPiece.ContainsKey(piece);
            }

            /// <summary>
            /// Measures the piece by its kernel bounds, or its plain bounds when those are empty,
            /// and floors width, height and polygon area at 0.001. It then sets the size flags in
            /// constructor order: small, wide, over the 669.5 footprint, and long. For example, w =
            /// 1400 and h = 300 is wide (aspect 4.67), over the footprint, long because 1400 is at
            /// least 560, not small because its longest side is at least 260, and needs ceil(1400 /
            /// 650) = 3 blocks.
            /// </summary>
            internal MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int> CreateItem(IsoPiece piece)
            {
                PolygonNesting.PreparedPolygon v = bestVariantByPiece[piece];
                Rect b = v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds;
                double w = Math.Max(0.001, b.Width);
                double h = Math.Max(0.001, b.Height);
                double area = Math.Max(0.001, Math.Abs(v.SignedArea));
                double boundsArea = w * h;
                // Small means polygon area under 1.8% of baseBlockArea or longest side under 260,
                // so a thin piece with a long side can still be non-small.
                bool isSmall = area < baseBlockArea * 0.018 || Math.Max(w, h) < 260f;
                bool isWide = Math.Max(w, h) / Math.Max(1f, Math.Min(w, h)) >= 4f;
                bool exceedsFootprint = w > 669.5;
                bool isLong = area >= baseBlockArea * 0.07 || Math.Max(w, h) >= 560f;
                int requiredBlocks = Math.Max(1, (int)Math.Ceiling(w / 650f));
                return new MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int>(piece, b, w, h, area, boundsArea, isSmall, isWide, exceedsFootprint, isLong, requiredBlocks);
            }

            internal bool IsNotAnchor(MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int> item)
            {
                // A null piece is reported as an anchor, so it is excluded from non-anchor
                // selections.
                return item.Piece != null && !anchorPieces.Contains(item.Piece);
            }

            internal bool HasSmallQuotaRoom(MacroBlockDiagnosticBin b)
            {
                // Room needs both a free small-piece slot and a footprint fill under 86%.
                return b.SmallCount < smallQuotaPerBlock && b.FootprintFill < 0.86;
            }

            internal bool IsWideShelfFull(MacroBlockDiagnosticBin b)
            {
                return b.WideShelfHeight > height * 0.98;
            }

            internal bool IsFilledMultiBlock(MacroBlockDiagnosticBin b)
            {
                // Counts bins spanning several blocks, or holding cross-block items, that are at
                // least 62% filled and whose wide shelf is no more than 2% taller than the sheet.
                return (((b.Span > 1 || b.CrossBlockCount > 0) && b.FootprintFill >= 0.62) && b.WideShelfHeight <= height * 1.02);
            }

            internal double GetSpanFillScore(MacroBlockDiagnosticBin b)
            {
                // Takes the larger of footprint fill and shelf-height ratio, capping the ratio at
                // 1, and multiplies by span; e.g. fill 0.5 with shelf 900 of height 1000 on span 2
                // gives 0.9 * 2 = 1.8.
                return Math.Max(b.FootprintFill, Math.Min(1f, b.WideShelfHeight / Math.Max(1f, height))) * b.Span;
            }

            internal RecordWithItem<CreaReferencePieceRecord, MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int>, Rect> PairWithItem(CreaReferencePieceRecord r)
            {
                // The paired item is null when the record's piece has no classified item.
                return new RecordWithItem<CreaReferencePieceRecord, MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int>, Rect>(r, itemByPiece.TryGetValue(r.Piece, out var v) ? v : null, r.Bounds);
            }

            internal ValueTuple<double, double> GetClampedVerticalSpan(ItemOverlap<MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int>, Rect, double> x)
            {
                // Clamps the overlap's vertical extent to the sheet height; bounds lying wholly
                // outside give a start greater than the end.
                return new ValueTuple<double, double>(Math.Max(0f, x.Bounds.Top), Math.Min(height, x.Bounds.Bottom));
            }

            internal string TraceBin(MacroBlockDiagnosticBin b)
            {
                return b.Trace(height);
            }
        }

        private sealed class MacroBlockItemScope
        {
            public MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int> item;
            public ExperimentalOpenSourceNestingEngine.MacroBlockDiagnosticScope macroScope;

            /// <summary>
            /// Needs a multi-block bin with a wide shelf, footprint fill under 78%, and an item no
            /// taller than the room left under the shelf plus 2%; e.g. height 1000 with shelf 600
            /// leaves 400, so items up to 408 pass.
            /// </summary>
            internal bool FitsUnderWideShelf(MacroBlockDiagnosticBin b)
            {
                return (((b.Span > 1 && b.WideShelfHeight > 0f) && b.FootprintFill < 0.78) && item.Height <= Math.Max(0f, macroScope.height - b.WideShelfHeight) * 1.02);
            }

            internal double GetShelfHeightMismatch(MacroBlockDiagnosticBin b)
            {
                // Zero means the item exactly fills the height left under the shelf; e.g. 1000 -
                // 600 - 380 = 20.
                return Math.Abs(macroScope.height - b.WideShelfHeight - item.Height);
            }
        }

        private sealed class MacroBlockSpanScope
        {
            public int desiredSpan;
            public ExperimentalOpenSourceNestingEngine.MacroBlockItemScope itemScope;

            internal bool FitsSpanLoosely(MacroBlockDiagnosticBin b)
            {
                // Accepts any span at least as wide as desired, but keeps 4% headroom under the
                // sheet height and needs fill under 72%.
                return (b.Span >= desiredSpan && b.WideShelfHeight + itemScope.item.Height <= itemScope.macroScope.height * 0.96) && b.FootprintFill < 0.72;
            }

            internal bool FitsExactSpan(MacroBlockDiagnosticBin b)
            {
                // Needs exactly the desired span and fill under 76%, and allows stacking up to 2%
                // over the sheet height.
                return ((b.Span == desiredSpan && b.FootprintFill < 0.76) && b.WideShelfHeight + itemScope.item.Height <= itemScope.macroScope.height * 1.02);
            }
        }

        private sealed class MacroBlockFillerScope
        {
            public MacroBlockItem<IsoPiece, Rect, double, double, double, double, bool, bool, bool, bool, int> filler;
            public ExperimentalOpenSourceNestingEngine.MacroBlockDiagnosticScope macroScope;

            internal bool FillerFitsUnderShelf(MacroBlockDiagnosticBin b)
            {
                return ((b.Span > 1 && b.WideShelfHeight > 0f) && filler.Height <= Math.Max(0f, macroScope.height - b.WideShelfHeight) * 1.02);
            }

            internal bool FillerFitsUnderSparseShelf(MacroBlockDiagnosticBin b)
            {
                // Same as FillerFitsUnderShelf but also needs footprint fill under 78%.
                return (((b.Span > 1 && b.WideShelfHeight > 0f) && b.FootprintFill < 0.78) && filler.Height <= Math.Max(0f, macroScope.height - b.WideShelfHeight) * 1.02);
            }
        }

        private sealed class ReferenceRecipeSlotScope
        {
            public List<CreaReferencePieceRecord> records;
            public double left;
            public double envelope;
            public double right;
            public double topTolerance;
            public double bottomReference;
            public double bottomTolerance;
            public double areaHeight;
            public int expected;

            /// <summary>
            /// Each record's center decides its block; e.g. left 0, envelope 1950 and 3 blocks put
            /// CenterX 1000 at 0.513, so floor(1.54) = block 1. Indices are clamped into range, and
            /// the last block reaches to right rather than a full blockWidth.
            /// </summary>
            internal List<ReferenceRecipe656Slot> BuildSlots(int blockCount, double blockWidth, string slotMode)
            {
                List<ReferenceRecipe656Slot> slots = new List<ReferenceRecipe656Slot>();
                foreach (CreaReferencePieceRecord record in records)
                {
                    double normalizedX = (record.CenterX - left) / Math.Max(1.0f, envelope);
                    int block = Math.Max(0, Math.Min(blockCount - 1, (int)Math.Floor(normalizedX * blockCount)));
                    double blockLeft = left + (block * blockWidth);
                    double blockRight = block == blockCount - 1 ? right : blockLeft + blockWidth;
                    // The horizontal free travel is floored at 1 so pieces as wide as the block do
                    // not divide by zero or a negative number.
                    double xRange = Math.Max(1.0, blockRight - blockLeft - record.Bounds.Width);
                    double xBand = (record.Bounds.Left - blockLeft) / xRange;
                    // Snaps the position within the travel to left, center or right; e.g. block
                    // 650..1300 with a 200-wide piece gives travel 450, and Left 900 yields 250 /
                    // 450 = 0.56, so 0.5.
                    double xNorm = xBand < 0.33 ? 0.0 : (xBand > 0.66 ? 1.0 : 0.5);
                    string anchor;
                    // The top test runs first, so a piece touching both top and bottom is anchored
                    // to the top.
                    if (record.Bounds.Top <= topTolerance)
                    {
                        anchor = "top";
                    }
                    else if (record.Bounds.Bottom >= bottomReference - bottomTolerance)
                    {
                        anchor = "bottom";
                    }
                    else
                    {
                        anchor = "internal";
                    }

                    // A non-positive area height falls back to the vertical middle.
                    double yCenter = areaHeight > 0f ? (record.Bounds.Top + (record.Bounds.Height * 0.5)) / areaHeight : 0.5;
                    double yNorm;
                    if (anchor == "top")
                    {
                        yNorm = 0.0;
                    }
                    else if (anchor == "bottom")
                    {
                        yNorm = 1.0;
                    }
                    else if (slotMode == "coarse")
                    {
                        // Coarse mode snaps internal pieces to quarter bands; otherwise the center
                        // ratio is kept but clamped to 0.15..0.85 so it never matches an anchor
                        // value.
                        yNorm = yCenter < 0.4 ? 0.25 : (yCenter > 0.6 ? 0.75 : 0.5);
                    }
                    else
                    {
                        yNorm = Math.Max(0.15, Math.Min(0.85, yCenter));
                    }

                    slots.Add(new ReferenceRecipe656Slot
                    {
                        Piece = record.Piece,
                        BlockIndex = block,
                        XBand = xNorm,
                        YBand = yNorm,
                        Anchor = anchor,
                        Area = record.Area
                    });
                }

                // Keeps one slot per piece, the one with the lowest block index, then orders by
                // block, top before bottom before internal anchors, and larger area first.
                return slots
                    .GroupBy(s => s.Piece)
                    .Select(g => g.OrderBy(x => x.BlockIndex).First())
                    .OrderBy(s => s.BlockIndex)
                    .ThenBy(s => s.Anchor == "top" ? 0 : s.Anchor == "bottom" ? 1 : 2)
                    .ThenByDescending(s => s.Area)
                    .ToList();
            }

            internal bool CoversExpectedPieces(ReferenceRecipe656Plan p)
            {
                // Requires the distinct piece count to equal expected exactly; more pieces fail as
                // well as fewer.
                return p.Slots.Select(s => s.Piece).Distinct().Count() == expected;
            }
        }

        private sealed partial class ReferenceRecipeBuildScope
        {
            public double areaHeight;
            public List<Rect> builtBounds;
            public Dictionary<IsoPiece, List<FastPhysical653Variant>> recordsByPiece;
            public ReferenceRecipe656Plan plan;
            public double blockWidth;
            public double borderTol;
            public Func<bool> isExpired;
            public Func<ExperimentalKernelPlacement, Rect> boundsProvider;
            public int localGenerated;
            public int localKernelRejects;
            public int localKernelTests;
            public Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator;
            public List<ExperimentalKernelPlacement> built;
            public HashSet<IsoPiece> placedPieces;
            public int localFallbackMoves;
            public Func<ReferenceRecipe656Slot, bool> unplacedSlotFilter;

            /// <summary>
            /// Sums the edge length a candidate shares with the sheet's top and bottom, within half
            /// a unit, and with built rectangles abutting within one unit and overlapping by more
            /// than one. For example, a 100 x 50 candidate at the origin touching the top, with a
            /// neighbor from x 100 to 200 at the same height, scores 100 + 50 = 150.
            /// </summary>
            internal double MeasureExposedContact(Rect candidate)
            {
                double exposed = 0f;
                if (candidate.Top <= 0.5f)
                {
                    exposed += candidate.Width;
                }

                if (candidate.Bottom >= areaHeight - 0.5f)
                {
                    exposed += candidate.Width;
                }

                foreach (Rect other in builtBounds)
                {
                    double yOverlap = Math.Max(0f, Math.Min(candidate.Bottom, other.Bottom) - Math.Max(candidate.Top, other.Top));
                    if (yOverlap > 1f && Math.Abs(candidate.Left - other.Right) <= 1f)
                    {
                        exposed += yOverlap;
                    }

                    if (yOverlap > 1f && Math.Abs(candidate.Right - other.Left) <= 1f)
                    {
                        exposed += yOverlap;
                    }

                    double xOverlap = Math.Max(0f, Math.Min(candidate.Right, other.Right) - Math.Max(candidate.Left, other.Left));
                    if (xOverlap > 1f && Math.Abs(candidate.Top - other.Bottom) <= 1f)
                    {
                        exposed += xOverlap;
                    }

                    if (xOverlap > 1f && Math.Abs(candidate.Bottom - other.Top) <= 1f)
                    {
                        exposed += xOverlap;
                    }
                }

                return exposed;
            }

            /// <summary>
            /// Returns true as soon as TryCommitVariant accepts a candidate; search carries the
            /// slot, the block limit and the block order into each commit attempt.
            /// </summary>
            internal bool GenerateForSlotMulti(ReferenceRecipe656Slot slot, int extraBlockSpan, bool fallbackMode)
            {
                ExperimentalOpenSourceNestingEngine.SlotBlockSearch search = default(ExperimentalOpenSourceNestingEngine.SlotBlockSearch);
                search.slot = slot;
                // A piece with no variant list cannot be placed.
                if (!recordsByPiece.TryGetValue(search.slot.Piece, out List<FastPhysical653Variant> records))
                {
                    return false;
                }

                // The block limit reaches at least 3 blocks past the plan, or 14 in fallback, and
                // at least two past the slot's own extended span.
                search.maxBlock = Math.Max(plan.BlockCount + (fallbackMode ? 14 : 3), search.slot.BlockIndex + extraBlockSpan + 2);
                double builtMaxX = builtBounds.Count == 0 ? 0f : builtBounds.Max(b => b.Right);
                search.blockSequence = new List<int>();
                // Visits blocks alternately right and left of the slot's block, moving outward at
                // least one step even when extraBlockSpan is 0.
                for (int span = 0; span <= Math.Max(1, extraBlockSpan); span++)
                {
                    ExperimentalOpenSourceNestingEngine.AddSearchBlock(search.slot.BlockIndex + span, ref search);
                    ExperimentalOpenSourceNestingEngine.AddSearchBlock(search.slot.BlockIndex - span, ref search);
                }

                // Fallback also searches outward from the block under the built frontier and then
                // every block up to maxBlock.
                if (fallbackMode)
                {
                    int builtBlock = (int)Math.Max(0f, Math.Floor(builtMaxX / Math.Max(1f, blockWidth)));
                    for (int span = 0; span <= Math.Max(plan.BlockCount + 8, extraBlockSpan); span++)
                    {
                        ExperimentalOpenSourceNestingEngine.AddSearchBlock(search.slot.BlockIndex + span, ref search);
                        ExperimentalOpenSourceNestingEngine.AddSearchBlock(search.slot.BlockIndex - span, ref search);
                        ExperimentalOpenSourceNestingEngine.AddSearchBlock(builtBlock + span, ref search);
                        ExperimentalOpenSourceNestingEngine.AddSearchBlock(builtBlock - span, ref search);
                    }

                    for (int block = 0; block <= search.maxBlock; block++)
                    {
                        ExperimentalOpenSourceNestingEngine.AddSearchBlock(block, ref search);
                    }
                }

                List<ValueTuple<FastPhysical653Variant, double, double, double>> candidates = new List<ValueTuple<FastPhysical653Variant, double, double, double>>();
                // Only the first 5 variants, or 8 in fallback, are tried, in the order the list
                // holds them.
                foreach (FastPhysical653Variant v in records.Take(fallbackMode ? 8 : 5))
                {
                    if (v.Height > areaHeight + borderTol)
                    {
                        continue;
                    }

                    foreach (int block in search.blockSequence)
                    {
                        double blockStart = block * blockWidth;
                        double blockEnd = blockStart + blockWidth;
                        double maxY = Math.Max(0f, areaHeight - v.Height);
                        // Top and bottom anchors pin y to the sheet edges; internal slots center
                        // the variant on the slot's band and clamp it into 0..maxY.
                        double slotY = search.slot.Anchor == "top" ? 0f : (search.slot.Anchor == "bottom" ? maxY : Math.Max(0f, Math.Min(maxY, (search.slot.YBand * areaHeight) - (v.Height * 0.5f))));
                        // XBand spreads the variant across its free travel; e.g. blockWidth 650
                        // and width 250 at band 0.5 put it at blockStart + 200.
                        double slotX = blockStart + Math.Max(0f, blockWidth - v.Width) * search.slot.XBand;
                        // Seeds the x positions with the slot position, both block edges, the
                        // block center and the spots flush to and just past the built frontier.
                        List<double> xValues = new List<double>
                        {
                            slotX,
                            blockStart,
                            Math.Max(blockStart, blockEnd - v.Width),
                            blockStart + Math.Max(0f, (blockWidth - v.Width) * 0.5f),
                            Math.Max(0f, builtMaxX - v.Width),
                            builtMaxX,
                            Math.Max(0f, builtMaxX + 1f)
                        };
                        List<double> yValues = new List<double>
                        {
                            slotY,
                            0f,
                            maxY,
                            Math.Max(0f, maxY * 0.5f),
                            Math.Max(0f, maxY * 0.25f),
                            Math.Max(0f, maxY * 0.75f)
                        };
                        // The grid step is a fifth of the block width kept between 45 and 140, so
                        // a 650-wide block steps every 130.
                        double xStep = Math.Max(45f, Math.Min(140f, blockWidth / 5f));
                        for (double x = blockStart; x <= blockEnd + 0.001; x += xStep)
                        {
                            xValues.Add(x);
                            xValues.Add(Math.Max(0f, x - v.Width));
                        }

                        // The y step is a tenth of the area height kept between 45 and 120; e.g.
                        // 800 gives 80 and 1600 is capped at 120.
                        double yStep = Math.Max(45f, Math.Min(120f, areaHeight / 10f));
                        for (double y = 0f; y <= maxY + 0.001; y += yStep)
                        {
                            yValues.Add(y);
                        }

                        // Built rectangles within one block width of this block add positions that
                        // abut them on each side, both flush and with a one-unit gap.
                        foreach (Rect built in builtBounds.Where(b => b.Right >= blockStart - blockWidth && b.Left <= blockEnd + blockWidth))
                        {
                            xValues.Add(built.Right);
                            xValues.Add(built.Left - v.Width);
                            xValues.Add(built.Left);
                            xValues.Add(built.Right - v.Width);
                            xValues.Add(built.Right + 1f);
                            xValues.Add(built.Left - v.Width - 1f);
                            yValues.Add(built.Bottom);
                            yValues.Add(built.Top - v.Height);
                            yValues.Add(built.Top);
                            yValues.Add(built.Bottom - v.Height);
                            yValues.Add(built.Bottom + 1f);
                            yValues.Add(built.Top - v.Height - 1f);
                        }

                        // Negative x positions are clamped to 0 before reduction to at most 28
                        // values in fallback, 18 otherwise.
                        List<double> xs = BuildProjectionValueList655(xValues.Select(x => Math.Max(0f, x)), fallbackMode ? 28 : 18);
                        // Y positions beyond the border tolerance are dropped, the rest clamped
                        // into 0..maxY.
                        List<double> ys = BuildProjectionValueList655(yValues.Where(y => (y >= -borderTol) && (y <= maxY + borderTol)).Select(y => Math.Max(0f, Math.Min(maxY, y))), fallbackMode ? 28 : 18);
                        foreach (double x in xs)
                        {
                            foreach (double y in ys)
                            {
                                Rect candidateBounds = new Rect(x, y, v.Width, v.Height);
                                // The rightmost built edge after placing the candidate; at weight
                                // 7500 it outweighs every other term, so positions that do not
                                // push the frontier right win.
                                double projectedMaxX = builtBounds.Count == 0 ? candidateBounds.Right : Math.Max(builtBounds.Max(b => b.Right), candidateBounds.Right);
                                // Overhang past the block end is penalized at 2200 per unit, or
                                // 850 in fallback.
                                double overshoot = Math.Max(0f, candidateBounds.Right - blockEnd) * (fallbackMode ? 850f : 2200f);
                                double slotDrift = (Math.Abs(candidateBounds.Left - slotX) * (fallbackMode ? 0.1 : 0.3)) + (Math.Abs(candidateBounds.Top - slotY) * (fallbackMode ? 0.08 : 0.18));
                                double exposed = MeasureExposedContact(candidateBounds);
                                double blockPenalty = Math.Abs(block - search.slot.BlockIndex) * (fallbackMode ? 1200f : 4200f);
                                // Lower is better, and contact is rewarded; e.g. a frontier of
                                // 1300 costs 9,750,000 while 150 units of contact subtract 24,000.
                                double score = projectedMaxX * 7500f + candidateBounds.Left * 1.5f + slotDrift + overshoot + blockPenalty - (exposed * 160f) - (v.Area * 0.0008);
                                candidates.Add(new ValueTuple<FastPhysical653Variant, double, double, double>(v, candidateBounds.Left, candidateBounds.Top, score));
                            }
                        }
                    }
                }

                // Only the CandidateLimit cheapest candidates are tried, in ascending score, and
                // the first commit ends the search.
                foreach (ValueTuple<FastPhysical653Variant, double, double, double> c in candidates.OrderBy(c => c.Item4).Take(plan.CandidateLimit))
                {
                    if (TryCommitVariant(c.Item1, c.Item2, c.Item3, fallbackMode, ref search))
                    {
                        return true;
                    }
                }

                if (!fallbackMode)
                {
                    return false;
                }

                // The last fallback sweep ignores slot bands and walks up to 10 variants block by
                // block from two blocks before the frontier's block.
                foreach (FastPhysical653Variant v in records.Take(10))
                {
                    if (v.Height > areaHeight + borderTol)
                    {
                        continue;
                    }

                    double maxY = Math.Max(0f, areaHeight - v.Height);
                    // Steps y by a fourteenth of the area height kept between 35 and 95; e.g. 1000
                    // gives about 71.4.
                    double yStep = Math.Max(35f, Math.Min(95f, areaHeight / 14f));
                    int builtBlock = (int)Math.Max(0f, Math.Floor(builtMaxX / Math.Max(1f, blockWidth)) - 2f);
                    int upper = Math.Max(search.maxBlock + 4, builtBlock + plan.BlockCount + 12);
                    for (int block = builtBlock; block <= upper; block++)
                    {
                        double blockStart = Math.Max(0f, block * blockWidth);
                        double centerX = blockStart + (blockWidth - v.Width) * 0.5f;
                        double rightX = blockStart + blockWidth - v.Width;
                        // Five x positions per block are rounded to three decimals, deduplicated
                        // and sorted, so coinciding edges are tried once.
                        List<double> xCandidates = new double[]
                        {
                            blockStart,
                            Math.Max(0f, centerX),
                            Math.Max(0f, rightX),
                            Math.Max(0f, builtMaxX),
                            Math.Max(0f, builtMaxX - v.Width)
                        }.Select(x => Math.Round(x, 3)).Distinct().OrderBy(x => x).ToList();
                        foreach (double x in xCandidates)
                        {
                            for (double y = 0f; y <= maxY + 0.001; y += yStep)
                            {
                                // The last y step can land past maxY by up to 0.001, so it is
                                // clamped.
                                if (TryCommitVariant(v, x, Math.Min(maxY, y), true, ref search))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }

                return false;
            }
        }
    }
}
