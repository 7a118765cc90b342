/*
 * Helper classes for the nesting engine, each holding state that callers assign before use
 * (reference fields start as null!) and doing one focused job. Their jobs are: a timeout check;
 * shifting placements and nudging one piece of a flagged pair by small steps; a band-centre
 * filter; a search context with time budgets, piece metrics, live preview, fill measurement and
 * counters; a deduplicated set of index recipes with a tail test; and a boundary-slide search that
 * scores grid and contact positions. Candidate placements are checked through the bounds and
 * validator callbacks on the run context's options before any list is changed.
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
    private sealed class FallbackTimeout
    {
        public Stopwatch fallbackStopwatch = null!;
        public ExperimentalOpenSourceNestingEngine.NestingRunContext engine = null!;

        /// <summary>
        /// Reports expiry when a stop was requested or the elapsed time reached maxSeconds; a
        /// maxSeconds of zero or less disables the time limit, so only a stop request can end the
        /// run.
        /// </summary>
        public bool IsExpired()
        {
            if (engine.IsStopRequested()) return true;
            return engine.maxSeconds > 0 && fallbackStopwatch.Elapsed.TotalSeconds >= engine.maxSeconds;
        }
    }

    /// <summary>
    /// Holds a shift and the working list of normalized placements; TryPairMicroRepair edits that
    /// list in place.
    /// </summary>
    private sealed class PlacementNormalizer
    {
        public double shiftX;
        public double shiftY;
        public System.Collections.Generic.List<ExperimentalKernelPlacement> normalized = null!;
        public bool allowLocalPairMicroRepair;
        public double strictEnvelopeRight;
        public ExperimentalOpenSourceNestingEngine.NestingRunContext engine = null!;

        /// <summary>
        /// Builds a new placement moved by shiftX and shiftY, keeping the piece and rotation and
        /// leaving the input object untouched.
        /// </summary>
        public ExperimentalKernelPlacement Shift(ExperimentalKernelPlacement p) => new()
        {
            Piece = p.Piece,
            OffsetX = p.OffsetX + shiftX,
            OffsetY = p.OffsetY + shiftY,
            RotationDeg = p.RotationDeg
        };

        /// <summary>
        /// Looks for the other piece named in a "&lt;-&gt;" pair. Given "A&lt;-&gt;B" and an
        /// invalid piece named A, it searches for B, and for A if the piece is B; a name that
        /// matches neither side also yields parts[0]. The first index in list order wins, and the
        /// invalid index itself is skipped.
        /// </summary>
        public bool TryFindCounterpart(int invalidIndex, string pair, out int counterpartIndex)
        {
            counterpartIndex = -1;
            string[] parts = pair.Split(new[] { "<->" }, System.StringSplitOptions.RemoveEmptyEntries);
            // Anything other than exactly two non-empty names means the pair cannot be resolved.
            if (parts.Length != 2) return false;
            string counterpartName = string.Equals(normalized[invalidIndex].Piece.Name ?? string.Empty, parts[0], System.StringComparison.Ordinal)
                ? parts[1]
                : parts[0];
            for (int i = 0; i < normalized.Count; i++)
            {
                if (i == invalidIndex) continue;
                if (!string.Equals(normalized[i].Piece.Name, counterpartName, System.StringComparison.Ordinal)) continue;
                counterpartIndex = i;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries to clear a flagged pair by moving just one of the two pieces a fraction of a
        /// millimetre. It returns false with an empty repairFailure when repair is switched off or
        /// the validation is not an actionable case, and false with a reason when it was attempted
        /// but failed.
        /// </summary>
        public bool TryPairMicroRepair(int invalidIndex, ExperimentalKernelValidationResult validation, out string repairFailure)
        {
            repairFailure = string.Empty;
            if (!allowLocalPairMicroRepair ||
                !IsActionableMicroTrueZeroResidual656(validation, out double depth, out string classification))
            {
                return false;
            }

            if (!TryFindCounterpart(invalidIndex, validation.Pair, out int counterpartIndex))
            {
                repairFailure = "controparte non individuata";
                return false;
            }

            var invalid = engine.options.KernelPlacementBoundsProvider(normalized[invalidIndex]);
            var other = engine.options.KernelPlacementBoundsProvider(normalized[counterpartIndex]);
            if (invalid.IsEmpty || other.IsEmpty)
            {
                repairFailure = "bounds coppia vuoti";
                return false;
            }

            // Centres of both bounds set the signs: dxSign is +1 when the invalid piece's centre
            // is at or right of the other's, so "away" moves push the two pieces apart on that
            // axis.
            double invalidCenterX = invalid.Left + invalid.Width * 0.5;
            double invalidCenterY = invalid.Top + invalid.Height * 0.5;
            double otherCenterX = other.Left + other.Width * 0.5;
            double otherCenterY = other.Top + other.Height * 0.5;
            double dxSign = invalidCenterX >= otherCenterX ? 1.0 : -1.0;
            double dySign = invalidCenterY >= otherCenterY ? 1.0 : -1.0;

            // First step is depth plus 0.02, clamped to [0.08, 0.750001]. Depth 0.05 gives 0.08,
            // so the steps are {0.08, 0.12, 0.18, 0.25}; depth 0.3 gives 0.32, so they are {0.12,
            // 0.18, 0.25, 0.32}. Distinct drops a duplicate if the first step equals a fixed one.
            double smallStep = System.Math.Min(
                0.750001,
                System.Math.Max(0.08, depth + 0.02));
            double[] steps = new[] { smallStep, 0.12, 0.18, 0.25 }
                .Where(step => step <= 0.750001)
                .Distinct()
                .OrderBy(step => step)
                .ToArray();

            foreach (double step in steps)
            {
                // Ten moves per step, tried in order: Y first, then X, then diagonal, each moving
                // only one piece. The first valid one is taken, so smaller steps and earlier
                // labels win.
                var candidates = new[]
                {
                    (targetIndex: invalidIndex, dx: 0.0, dy: dySign * step, label: "Y-away"),
                    (targetIndex: counterpartIndex, dx: 0.0, dy: -dySign * step, label: "Y-away-other"),
                    (targetIndex: invalidIndex, dx: 0.0, dy: -dySign * step, label: "Y-opposite"),
                    (targetIndex: counterpartIndex, dx: 0.0, dy: dySign * step, label: "Y-opposite-other"),
                    (targetIndex: invalidIndex, dx: dxSign * step, dy: 0.0, label: "X-away"),
                    (targetIndex: counterpartIndex, dx: -dxSign * step, dy: 0.0, label: "X-away-other"),
                    (targetIndex: invalidIndex, dx: -dxSign * step, dy: 0.0, label: "X-opposite"),
                    (targetIndex: counterpartIndex, dx: dxSign * step, dy: 0.0, label: "X-opposite-other"),
                    (targetIndex: invalidIndex, dx: dxSign * step, dy: dySign * step, label: "XY-away"),
                    (targetIndex: counterpartIndex, dx: -dxSign * step, dy: -dySign * step, label: "XY-away-other"),
                };

                foreach (var candidate in candidates)
                {
                    var p = normalized[candidate.targetIndex];
                    var repaired = new ExperimentalKernelPlacement
                    {
                        Piece = p.Piece,
                        OffsetX = p.OffsetX + candidate.dx,
                        OffsetY = p.OffsetY + candidate.dy,
                        RotationDeg = p.RotationDeg
                    };
                    var repairedBounds = engine.options.KernelPlacementBoundsProvider(repaired);
                    // Rejects moves that leave the sheet height or pass strictEnvelopeRight, each
                    // with a 1e-6 tolerance.
                    if (repairedBounds.IsEmpty ||
                        repairedBounds.Left < -1e-6 ||
                        repairedBounds.Top < -1e-6 ||
                        repairedBounds.Bottom > engine.height + 1e-6 ||
                        repairedBounds.Right > strictEnvelopeRight + 1e-6)
                    {
                        continue;
                    }

                    // Validates the moved piece against every other placement, including the
                    // unmoved counterpart.
                    var others = normalized.Where((_, index) => index != candidate.targetIndex).ToList();
                    var repairedValidation = engine.options.KernelCandidateValidator(repaired, others);
                    if (repairedValidation.IsInvalid) continue;

                    // Commits in place and updates the engine totals; the maximum stores the
                    // Euclidean length, so an XY move of 0.12 records about 0.17 mm. The trace
                    // keeps only the latest success.
                    normalized[candidate.targetIndex] = repaired;
                    engine.lastPairMicroRepairCount++;
                    engine.lastPairMicroRepairMaxMm = System.Math.Max(
                        engine.lastPairMicroRepairMaxMm,
                        System.Math.Sqrt(candidate.dx * candidate.dx + candidate.dy * candidate.dy));
                    engine.lastPairMicroRepairTrace =
                        $"{p.Piece.Name}:{candidate.label} " +
                        $"dx={candidate.dx:0.###},dy={candidate.dy:0.###} mm, " +
                        $"pair={validation.Pair},class={classification}," +
                        $"depth={depth:0.###} mm";
                    return true;
                }
            }

            // Reached only after every step and move failed bounds or validation.
            repairFailure = $"nessuna micro-traslazione <= {0.750001:0.###} mm " +
                            $"valida dentro envelope {strictEnvelopeRight:0.###} mm";
            return false;
        }
    }

    private sealed class BandCenterFilter
    {
        public double left;
        public double bandRight;

        /// <summary>
        /// Accepts an item whose horizontal centre lies in [left - 0.001, bandRight + 0.001). With
        /// left 0 and bandRight 650, a centre at 650.0005 is in and one at 650.001 is out.
        /// </summary>
        public bool IsCenterInBand(IndexedBounds<int, Rect> x)
        {
            double center = x.Bounds.Left + x.Bounds.Width * 0.5;
            return center >= left - 0.001 && center < bandRight + 0.001;
        }
    }

    private sealed partial class CreaLikeSearchContext
    {
        public Stopwatch localWatch = null!;
        public ExperimentalOpenSourceNestingEngine.NestingRunContext context = null!;
        public double budgetSeconds;
        public Dictionary<IsoPiece, List<PreparedPolygon>> variantsByPiece = null!;
        public Func<IsoPiece, double> firstPieceScore = null!;
        public Func<IsoPiece, double> secondPieceScore = null!;
        public Dictionary<string, int> creaReferenceRank = null!;
        /// <summary>
        /// True when the local budget is spent or the run's normal search time is over, whichever
        /// comes first.
        /// </summary>
        public bool IsBudgetExpired() => localWatch.Elapsed.TotalSeconds >= budgetSeconds || context.IsNormalSearchTimeUp();
        public bool LacksVariants(IsoPiece piece) => !variantsByPiece.ContainsKey(piece);
        /// <summary>
        /// Null-safe: a null piece or name counts as unranked.
        /// </summary>
        public bool HasCreaReferenceRank(IsoPiece piece) => piece?.Name != null && creaReferenceRank.ContainsKey(piece.Name);

        public int GetCreaReferenceRank(IsoPiece piece)
        {
            // Gives 100000 to null pieces, null names and names missing from the rank table.
            if (piece?.Name == null || !creaReferenceRank.TryGetValue(piece.Name, out int rank)) return 100000;
            return rank;
        }

        /// <summary>
        /// The piece must be a key in variantsByPiece or the indexer throws; LacksVariants tests
        /// this. Maxima are taken over all variants, so width and height may come from different
        /// rotations.
        /// </summary>
        public (double Width, double Height, double Area, double Slender, int ReferenceRank, double Difficulty) GetPieceMetrics(IsoPiece piece)
        {
            List<Rect> bs = variantsByPiece[piece].Select(GetCoreGeometryBounds651).Where(b => !b.IsEmpty).ToList();
            double maxW = bs.Select(b => b.Width).DefaultIfEmpty(0).Max();
            double maxH = bs.Select(b => b.Height).DefaultIfEmpty(0).Max();
            double maxA = bs.Select(b => b.Width * b.Height).DefaultIfEmpty(0).Max();
            // The aspect ratio divides long side by short side, with the short side floored at 1;
            // it is 0 when any size is missing.
            double aspect = maxW > 0 && maxH > 0 ? System.Math.Max(maxW, maxH) / System.Math.Max(1, System.Math.Min(maxW, maxH)) : 0;
            int rank = GetCreaReferenceRank(piece);
            // Difficulty = area + longest side × 350 + aspect × 5000. A 200×50 variant gives 10000
            // + 70000 + 20000 = 100000.
            return (maxW, maxH, maxA, aspect, rank, maxA + System.Math.Max(maxW, maxH) * 350 + aspect * 5000);
        }

        public int patch635LivePreviewUpdates;
        public int patch635LivePreviewErrors;
        public bool patch635LivePreviewEnabled;
        public List<ExperimentalKernelPlacement> placed = null!;
        /// <summary>
        /// Sends the placement to the preview callback only when enabled, non-null and a callback
        /// is set. PlacedCount is read from placed at call time, so the caller decides whether the
        /// piece is already counted.
        /// </summary>
        public void PublishLivePreview(ExperimentalKernelPlacement? placement)
        {
            if (!patch635LivePreviewEnabled || placement is null || context.options.LivePlacementApplied is null) return;
            try
            {
                context.options.LivePlacementApplied(new ExperimentalLivePlacementUpdate
                {
                    Piece = placement.Piece,
                    OffsetX = placement.OffsetX,
                    OffsetY = placement.OffsetY,
                    RotationDeg = placement.RotationDeg,
                    PlacedCount = placed.Count,
                    TotalCount = context.pieces.Count
                });
                patch635LivePreviewUpdates++;
            }
            catch
            {
                // Preview failure must never alter or interrupt nesting.
                patch635LivePreviewErrors++;
            }
        }
        public HashSet<IsoPiece> placedPieces = null!;
        public bool useCreaReferenceOrder;
        public int patch636EarlySmallWindowPieces;
        public double GetFinishReserveSeconds()
        {
            // No reserve until enough pieces are placed, or when there are no pieces.
            if (context.pieces.Count <= 0 || placed.Count < context.MinPlacedForRatioShaker()) return 0;
            double ratio = (double)placed.Count / context.pieces.Count;
            // Reserve is 16% of the budget once at least 70% of pieces are placed, else 10%,
            // clamped to [0.35, 2.75] s. A 10 s budget at 80% placed gives 1.6 s; a 30 s budget
            // gives 4.8, clamped to 2.75.
            double budgetRatio = ratio >= 0.70 ? 0.16 : 0.10;
            return System.Math.Max(0.35, System.Math.Min(2.75, budgetSeconds * budgetRatio));
        }
        public double GetPlacementBudgetSeconds()
        {
            double reserve = GetFinishReserveSeconds();
            // Adds 2.5 s more once few enough pieces remain for the residual stage.
            if (placed.Count >= context.MinPlacedForResidualTarget() && context.pieces.Count - placed.Count <= context.ResidualGreedyResearchLimit()) reserve += 2.5;
            // Small budgets are not cut. Budget 3 with reserve 2.6 fails 3 > 3.1, so the full 3 s
            // is kept; budget 10 with reserve 4.1 gives 5.9 s.
            if (reserve <= 0 || budgetSeconds <= reserve + 0.5) return budgetSeconds;
            return System.Math.Max(0.25, budgetSeconds - reserve);
        }
        /// <summary>
        /// Stops placement earlier than IsBudgetExpired, leaving the reserve inside budgetSeconds.
        /// </summary>
        public bool IsPlacementBudgetExpired() => localWatch.Elapsed.TotalSeconds >= GetPlacementBudgetSeconds() || context.IsNormalSearchTimeUp();
        /// <summary>
        /// Rightmost edge of non-empty placed bounds, or 0 when none exist.
        /// </summary>
        public double GetPlacedRight() => placed.Count == 0 ? 0 : placed.Select(context.PlacementBounds).Where(b => !b.IsEmpty).Select(b => b.Right).DefaultIfEmpty(0).Max();
        public double GetPlacedLeft() => placed.Count == 0 ? 0 : placed.Select(context.PlacementBounds).Where(b => !b.IsEmpty).Select(b => b.Left).DefaultIfEmpty(0).Min();
        /// <summary>
        /// Splits the length into 650-wide blocks and returns the start of the block holding the
        /// rightmost edge. The -1 keeps an edge exactly on a boundary in the lower block: r = 1300
        /// gives 650, r = 1301 gives 1300. Anything up to 650 gives 0.
        /// </summary>
        public double GetMacroBlockStart()
        {
            double r = GetPlacedRight();
            if (r <= 650.0) return 0;
            return System.Math.Max(0, System.Math.Floor(System.Math.Max(0, r - 1.0) / 650.0) * 650.0);
        }
        public double GetMacroBlockEnd() => GetMacroBlockStart() + 650.0;
        /// <summary>
        /// Fraction of sheet height covered by placed pieces that reach into the band. It returns 0
        /// for a band narrower than 1, nothing placed, a zero height, or no qualifying piece.
        /// </summary>
        public double GetBandVerticalFill(double bandLeft, double bandRight)
        {
            if (bandRight <= bandLeft + 1 || placed.Count == 0) return 0;
            var intervals = new List<(double A, double B)>();
            foreach (var p in placed)
            {
                var b = context.PlacementBounds(p);
                if (b.IsEmpty) continue;
                var intersection = new Rect(bandLeft, 0, bandRight - bandLeft, context.height);
                double overlap = ComputeHorizontalOverlap654(b, intersection);
                // A piece counts only if its overlap with the band is at least min(80, max(20, 18%
                // of its width)); a 200-wide piece needs 36.
                if (overlap < System.Math.Min(80.0, System.Math.Max(20.0, b.Width * 0.18))) continue;
                double a = System.Math.Max(0, b.Top);
                double z = System.Math.Min(context.height, b.Bottom);
                // Vertical spans are clipped to the sheet; slivers of 0.1 or less are dropped.
                if (z <= a + 0.1) continue;
                intervals.Add((a, z));
            }
            if (intervals.Count == 0) return 0;
            // Sorted spans are merged when a gap is at most 0.5, then their lengths are summed.
            // With height 1000, (0,100), (100.3,250) and (400,500) merge to 250 + 100 = 350,
            // giving 0.35.
            intervals = intervals.OrderBy(i => i.A).ThenBy(i => i.B).ToList();
            double occupied = 0;
            double curA = intervals[0].A;
            double curB = intervals[0].B;
            for (int k = 1; k < intervals.Count; k++)
            {
                var i = intervals[k];
                if (i.A <= curB + 0.5)
                {
                    curB = System.Math.Max(curB, i.B);
                    continue;
                }
                occupied += System.Math.Max(0, curB - curA);
                curA = i.A;
                curB = i.B;
            }
            occupied += System.Math.Max(0, curB - curA);
            return context.height > 0 ? System.Math.Max(0, System.Math.Min(1, occupied / context.height)) : 0;
        }
        /// <summary>
        /// Measures the current block and caches its start and fill in macroBlockLastStart and
        /// macroBlockLastFill.
        /// </summary>
        public double MeasureCurrentMacroBlockFill()
        {
            double start = GetMacroBlockStart();
            double end = GetMacroBlockEnd();
            double fill = GetBandVerticalFill(start, end);
            macroBlockLastStart = start;
            macroBlockLastFill = fill;
            return fill;
        }

        public double macroBlockLastStart;
        public double macroBlockLastFill;
        public Dictionary<IsoPiece, (double Width, double Height, double Area, double Slender, int ReferenceRank, double Difficulty)> metrics = null!;

        public int kernelTests;
        public int contactRichRawCandidates;
        public int edgeTopSelected;
        public int edgeBottomSelected;
        public int earlyCavityCandidates;
        public int cavitySelected;
        public int patch636SmallNewPenalized;
        public int edgeOnlyRawPenalized;
        public int cavityShortlistReserved;
        public int shortlistKernelTests;
        public int validCandidates;

        public int shakeTests;
        public Dictionary<ExperimentalKernelPlacement, Rect> boundsByPlacement = null!;
        public double shakeRightBefore;
        public double shakeRightAfter;
        public double shakeFillBefore;
        public double shakeFillAfter;
        public double shakeDensityBefore;
        public double shakeDensityAfter;
        public int shakeMoves;
        public int shakeVerticalMoves;
        public int shakePasses;
        public double shakeGain;

        public bool partialAppendAttempted;
        public string partialAppendTrace = string.Empty;
        public int partialAppendMissing;
        public double partialAppendStartRight;
        public double partialAppendRightLimit;
        public double partialAppendFinalRight;
        public int partialAppendTests;
        public int partialAppendAppended;
        public int partialAppendPasses;
        public int partialAppendSkipped;
        public int partialAppendColumns;
        public bool partialAppendComplete;
    }

    private sealed class EnvelopeRecipeState
    {
        public List<HashSet<int>> recipeIndexSets = null!;
        public double targetRight;
        public double removalBand;
        public ExperimentalOpenSourceNestingEngine.BoundarySlidePilot pilot = null!;

        /// <summary>
        /// Stores a set of indexes once. Empty sets are ignored, and duplicates are caught by set
        /// equality, so {1,2} and {2,1} are the same recipe.
        /// </summary>
        public void AddRecipe(IEnumerable<int> indexes)
        {
            var set = new HashSet<int>(indexes);
            if (set.Count == 0) return;
            if (recipeIndexSets.Any(r => r.SetEquals(set))) return;
            recipeIndexSets.Add(set);
        }

        /// <summary>
        /// A tail item ends within removalBand of targetRight, or starts past targetRight minus 20%
        /// of the sheet height. With target 5000, band 100 and height 1000, it needs right ≥ 4900
        /// or left ≥ 4800.
        /// </summary>
        public bool IsTailCandidate(IndexedPlacementBounds<ExperimentalKernelPlacement, int, Rect, double> x)
        {
            if (x.Bounds.Right >= targetRight - removalBand) return true;
            return x.Bounds.Left >= targetRight - pilot.safeAppend.run.context.height * 0.20;
        }

        /// <summary>
        /// Uses the same test as IsTailCandidate.
        /// </summary>
        public bool IsTailRecipeCandidate(IndexedPlacementBounds<ExperimentalKernelPlacement, int, Rect, double> x)
        {
            if (x.Bounds.Right >= targetRight - removalBand) return true;
            return x.Bounds.Left >= targetRight - pilot.safeAppend.run.context.height * 0.20;
        }
    }

    private sealed partial class BoundarySlidePilot
    {
        /// <summary>
        /// Searches a new position for one placed piece, trying its variants by closeness to the
        /// current rotation, then by narrower width. It keeps the valid candidate with the lowest
        /// score and returns true only if one was found.
        /// </summary>
        internal bool TryFindBoundarySlidePlacement(ExperimentalKernelPlacement original,
            Rect originalBounds,
            IReadOnlyList<ExperimentalKernelPlacement> existing,
            double targetRight,
            double maxAllowedRight,
            out ExperimentalKernelPlacement? bestPlacement,
            out Rect bestBounds)
        {
            bestPlacement = null;
            bestBounds = Rect.Empty;
            if (original is null || original.Piece is null || originalBounds.IsEmpty) return false;
            if (!safeAppend.variantsByPiece.TryGetValue(original.Piece, out List<PreparedPolygon>? vars) || vars.Count == 0) return false;
            var obs = existing.Select(safeAppend.GetBounds).Where(b => !b.IsEmpty).ToList();
            double bestScore = double.PositiveInfinity;
            int startTests = tests629;
            // Each call may spend at most 420 tests (520 for runs of 160 or more pieces), on top
            // of the shared tests629/testLimit629 cap and the completion time.
            int localLimit = safeAppend.run.context.pieces.Count >= 160 ? 520 : 420;
            foreach (var pv in vars.OrderBy(v => System.Math.Abs(v.RotationDeg - original.RotationDeg)).ThenBy(v => (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width))
            {
                if (IsCompletionTimeUp() || tests629 >= testLimit629) break;
                if (tests629 - startTests >= localLimit) break;
                var l = pv.KernelBounds.IsEmpty ? pv.Bounds : pv.KernelBounds;
                // Skips variants taller than the sheet or wider than maxAllowedRight, each with a
                // 0.25 tolerance.
                if (l.IsEmpty || l.Height > safeAppend.run.context.height + 0.250001 || maxAllowedRight - l.Right < -l.Left - 0.250001) continue;

                var xs = new SortedSet<long>();
                var ys = new SortedSet<long>();
                // Never clamp a hard worker/global boundary into a candidate.
                Action<double> addX = worldLeft =>
                {
                    if (!double.IsFinite(worldLeft)) return;
                    if (worldLeft < -l.Left - 0.250001 || worldLeft + l.Right > maxAllowedRight + 0.250001) return;
                    xs.Add((long)System.Math.Round(worldLeft / 0.1));
                };
                Action<double> addY = worldTop =>
                {
                    if (!double.IsFinite(worldTop)) return;
                    if (worldTop < -l.Top - 0.250001 || worldTop > safeAppend.run.context.height - l.Bottom + 0.250001) return;
                    ys.Add((long)System.Math.Round(worldTop / 0.1));
                };
                // X seeds include flush left, right edge on targetRight, right edge on
                // maxAllowedRight, centred before targetRight, and jumps back from the current
                // offset by 0.75 to 3 sheet heights.
                addX(0 - l.Left);
                addX(targetRight - l.Right);
                addX(maxAllowedRight - l.Right);
                addX((targetRight - l.Width) * 0.5 - l.Left);
                addX(original.OffsetX - safeAppend.run.context.height * 0.75);
                addX(original.OffsetX - safeAppend.run.context.height * 1.50);
                addX(original.OffsetX - safeAppend.run.context.height * 2.25);
                addX(original.OffsetX - safeAppend.run.context.height * 3.00);
                // Boundary slide search: never stop at the first valid
                // position; use a coarse exact-contact grid across the full
                // forward destination window.
                double xGrid = System.Math.Max(120.0, System.Math.Min(360.0, safeAppend.run.context.height * 0.16));
                for (double x = 0 - l.Left; x + l.Right <= maxAllowedRight + 0.250001; x += xGrid) addX(x);
                addY(0 - l.Top);
                addY(safeAppend.run.context.height - l.Bottom);
                addY((safeAppend.run.context.height - l.Height) * 0.5 - l.Top);
                addY(original.OffsetY);
                addY(original.OffsetY - safeAppend.run.context.height * 0.25);
                addY(original.OffsetY + safeAppend.run.context.height * 0.25);
                double yGrid = System.Math.Max(80.0, System.Math.Min(220.0, safeAppend.run.context.height * 0.12));
                for (double y = 0 - l.Top; y <= safeAppend.run.context.height - l.Bottom + 0.250001; y += yGrid) addY(y);
                // Each obstacle adds gap-separated abutting offsets, edge-aligned offsets and
                // centred offsets on both axes.
                foreach (var b in obs)
                {
                    addX(b.Right + safeAppend.safeGap - l.Left);
                    addX(b.Left - safeAppend.safeGap - l.Right);
                    // Exact coincident-boundary candidates.
                    addX(b.Left - l.Left);
                    addX(b.Right - l.Right);
                    addX((b.Left + b.Right - l.Width) * 0.5 - l.Left);
                    addY(b.Bottom + safeAppend.safeGap - l.Top);
                    addY(b.Top - safeAppend.safeGap - l.Bottom);
                    addY(b.Top - l.Top);
                    addY(b.Bottom - l.Bottom);
                    addY((b.Top + b.Bottom - l.Height) * 0.5 - l.Top);
                }
                // Keeps the 84 x offsets whose right edge is nearest targetRight, and the 48 y
                // offsets nearest either sheet edge. The per-call limit still caps the up to 4032
                // pairs.
                var xc = xs.Select(k => k * 0.1)
                    .OrderBy(k => System.Math.Abs(k + l.Right - targetRight))
                    .ThenBy(k => k + l.Right).Take(84).ToList();
                var yc = ys.Select(k => k * 0.1)
                    .OrderBy(y => System.Math.Min(System.Math.Abs(y + l.Top), System.Math.Abs(safeAppend.run.context.height - (y + l.Bottom)))).ThenBy(y => y).Take(48).ToList();
                foreach (double x in xc)
                {
                    if (IsCompletionTimeUp() || tests629 >= testLimit629) break;
                    if (tests629 - startTests >= localLimit) break;
                    foreach (double y in yc)
                    {
                        if (IsCompletionTimeUp() || tests629 >= testLimit629) break;
                        if (tests629 - startTests >= localLimit) break;
                        var cand = new ExperimentalKernelPlacement { Piece = pv.Piece, OffsetX = SnapToTenthMm654(x), OffsetY = SnapToTenthMm654(y), RotationDeg = pv.RotationDeg };
                        // The counter rises before validation, so rejected candidates still use up
                        // the limits.
                        tests629++;
                        if (!safeAppend.IsCandidateValid(cand, existing, out Rect nb)) continue;
                        if (nb.Left < -0.250001 || nb.Right > maxAllowedRight + 0.250001) continue;
                        // Clearance is the smallest horizontal edge distance to any obstacle plus
                        // 0.35 times the vertical one, or 9999 with no obstacles.
                        double clearance = obs.Count == 0 ? 9999 : obs.Select(b => System.Math.Min(System.Math.Abs(nb.Left - b.Right), System.Math.Abs(nb.Right - b.Left)) + 0.35 * System.Math.Min(System.Math.Abs(nb.Top - b.Bottom), System.Math.Abs(nb.Bottom - b.Top))).Min();
                        // Lower scores win, and the right edge dominates. With right 4000, target
                        // 4100, clearance 2 and top 50, the score is 4,000,000 + 0 + 8 + 1 =
                        // 4,000,009. Equal scores keep the earlier candidate.
                        double score = nb.Right * 1000 + System.Math.Max(0, nb.Right - targetRight) * 120 + clearance * 4 + nb.Top * 0.02;
                        if (score >= bestScore) continue;
                        bestScore = score;
                        bestPlacement = cand;
                        bestBounds = nb;
                    }
                }
            }
            return bestPlacement is not null;
        }

        /// <summary>
        /// Accepts a gain that meets minimumGlobalGain and leaves the right edge above two sheet
        /// heights. With height 1000, originalRight 5000 and g 100, 4900 &gt; 2000 passes.
        /// </summary>
        internal bool IsGlobalGainAccepted(double g) => g >= minimumGlobalGain && originalRight - g > safeAppend.run.context.height * 2.0;
    }
}
