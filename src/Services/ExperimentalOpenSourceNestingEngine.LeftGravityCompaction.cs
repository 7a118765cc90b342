/*
 * Slides every placed piece of a finished layout toward the left edge to try to shorten its used
 * length, and keeps the result only if the gain is large enough. TryCompactLeftGravity works on
 * the caller's list in place. It checks each shifted copy with IsCandidateValid against all other
 * pieces and limits the work with a time and test budget. It swaps the list back to an untouched
 * copy when the gain is too small. ValidateCandidateSet is a separate whole-set check that runs
 * the configured validator on each piece against the rest and reports the first problem.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private sealed partial class SafeDeadlineAppendScope
        {
            /// <summary>
            /// Returns true only when the compacted layout was kept; on false, source is the
            /// pre-call layout. acceptedRight and acceptedBottom give the extents of whichever
            /// layout remains, and summary634 gives a one-line report.
            /// </summary>
            internal bool TryCompactLeftGravity(ref List<ExperimentalKernelPlacement> source, double startRight, out double acceptedRight, out double acceptedBottom, out string summary634)
            {
                acceptedRight = startRight;
                // This is computed before the guard so that a rejected call still reports the
                // bottom of the layout it was given. Empty bounds are skipped, and an empty list
                // gives 0.
                acceptedBottom = source == null ? 0.0 : Enumerable.Max(Enumerable.DefaultIfEmpty<double>(Enumerable.Select<Rect, double>(Enumerable.Where<Rect>(Enumerable.Select<ExperimentalKernelPlacement, Rect>(source, this.GetBounds), (Rect r) => !r.IsEmpty), (Rect r) => r.Bottom), 0.0));
                summary634 = "PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: attempted=no.";
                // The list must hold exactly one placement per piece in the run, and both
                // configured callbacks must be present before any moves are tried.
                bool guardFailed = source == null || source.Count != this.run.context.pieces.Count || this.run.context.options.KernelCandidateValidator == null || this.run.context.options.KernelPlacementBoundsProvider == null;
                bool result;
                if (guardFailed)
                {
                    summary634 = "PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: attempted=no, motivo=guard.";
                    result = false;
                }
                else
                {
                    // This is the length to beat: a non-positive startRight falls back to the
                    // layout's current maximum right edge.
                    double referenceRight = (startRight > 0.0) ? startRight : this.GetMaxRight(source);
                    // A new list of the same placement objects; it stays valid for rollback
                    // because moves replace list entries with new objects instead of changing
                    // existing ones.
                    List<ExperimentalKernelPlacement> original = Enumerable.ToList<ExperimentalKernelPlacement>(Enumerable.Select<ExperimentalKernelPlacement, ExperimentalKernelPlacement>(source, (ExperimentalKernelPlacement p) => p));
                    ExperimentalOpenSourceNestingEngine.LeftGravityBudget budget = default;
                    budget.watch634 = Stopwatch.StartNew();
                    // Scales with piece count and is clamped to 2.5–7 s. For example, 40 pieces
                    // give 40 × 0.075 = 3.0 s, and 200 pieces give 15, which is clamped to 7.
                    budget.localBudgetSeconds634 = Math.Max(2.5, Math.Min(7.0, (double)this.run.context.pieces.Count * 0.075));
                    // The test cap is clamped to 1200–14000; 40 pieces give 40 × 130 = 5200
                    // validator tests.
                    budget.testLimit634 = Math.Max(1200, Math.Min(14000, this.run.context.pieces.Count * 130));
                    budget.tests634 = 0;
                    int moves = 0;
                    int passes = 0;
                    int blocked = 0;
                    List<string> trace = new List<string>();
                    // A coarse-to-fine ladder: each piece first jumps by large amounts, then the
                    // smaller steps close the remaining gap down to 0.1.
                    double[] steps = new double[] { 640.0, 320.0, 160.0, 80.0, 40.0, 20.0, 10.0, 5.0, 2.0, 1.0, 0.5, 0.2, 0.1 };
                    ExperimentalOpenSourceNestingEngine.LeftGravityPassState passState = new ExperimentalOpenSourceNestingEngine.LeftGravityPassState();
                    passState.pass = 0;
                    // At most three passes; a pass that moves nothing ends the loop early (see
                    // below).
                    while (passState.pass < 3 && !ExperimentalOpenSourceNestingEngine.IsLeftGravityBudgetSpent(ref budget))
                    {
                        passes++;
                        int passMoves = 0;
                        // Only pieces not already at the left edge (Left > 0.1) are visited. They
                        // are ordered by the pass-state key, then by top, then by list index. The
                        // Select overload passes each placement's list position, so candidateIndex
                        // can address source directly.
                        List<int> order = Enumerable.ToList<int>(Enumerable.Select<IndexedBounds<int, Rect>, int>(Enumerable.ThenBy<IndexedBounds<int, Rect>, double>(Enumerable.OrderBy<IndexedBounds<int, Rect>, double>(Enumerable.Where<IndexedBounds<int, Rect>>(Enumerable.Select<ExperimentalKernelPlacement, IndexedBounds<int, Rect>>(source, this.indexedBoundsSelector ?? (this.indexedBoundsSelector = this.ToIndexedBounds)), (IndexedBounds<int, Rect> t) => !t.Bounds.IsEmpty && t.Bounds.Left > 0.100001), new Func<IndexedBounds<int, Rect>, double>(passState.GetPassOrderKey)), ExperimentalOpenSourceNestingEngine.StatelessLambdas.Instance.IndexedBoundsTop), ExperimentalOpenSourceNestingEngine.StatelessLambdas.Instance.IndexedBoundsIndex));
                        foreach (int candidateIndex in order)
                        {
                            if (ExperimentalOpenSourceNestingEngine.IsLeftGravityBudgetSpent(ref budget) || candidateIndex < 0)
                            {
                                break;
                            }
                            // Guards against an index that does not fit the list; it ends this
                            // pass's scan instead of skipping the one entry.
                            if (candidateIndex >= source.Count)
                            {
                                break;
                            }
                            ExperimentalKernelPlacement placement = source[candidateIndex];
                            Rect bounds = this.GetBounds(placement);
                            // Bounds are re-read here because an earlier move in this pass may
                            // have changed them.
                            if (!bounds.IsEmpty && !(bounds.Left <= 0.100001))
                            {
                                foreach (double step in steps)
                                {
                                    bool slid = true;
                                    // The same step is repeated for as long as it succeeds. The
                                    // first failure moves on to the next smaller step, so a piece
                                    // can travel far in large jumps and then settle against its
                                    // neighbour.
                                    while (slid && !ExperimentalOpenSourceNestingEngine.IsLeftGravityBudgetSpent(ref budget))
                                    {
                                        slid = false;
                                        ExperimentalKernelPlacement moved = new ExperimentalKernelPlacement
                                        {
                                            Piece = placement.Piece,
                                            OffsetX = SnapToTenthMm654(placement.OffsetX - step),
                                            OffsetY = placement.OffsetY,
                                            RotationDeg = placement.RotationDeg
                                        };
                                        Rect movedBounds = this.GetBounds(moved);
                                        // A small tolerance lets a piece sit slightly past the
                                        // left edge or the bottom limit without being rejected.
                                        if (movedBounds.IsEmpty || movedBounds.Left < -0.250001 || movedBounds.Bottom > this.run.context.height + 0.250001)
                                        {
                                            blocked++;
                                            break;
                                        }
                                        // The moving piece is excluded by position, so the check
                                        // compares it against its neighbours and not against its
                                        // own old placement.
                                        List<ExperimentalKernelPlacement> others = Enumerable.ToList<ExperimentalKernelPlacement>(Enumerable.Where<ExperimentalKernelPlacement>(source, (ExperimentalKernelPlacement pp, int ii) => ii != candidateIndex));
                                        budget.tests634++;
                                        Rect validatedBounds;
                                        if (!this.IsCandidateValid(moved, others, out validatedBounds))
                                        {
                                            blocked++;
                                            break;
                                        }
                                        // A slide is also refused if the validated bounds would
                                        // push the layout past the reference length, so compaction
                                        // never makes the layout longer.
                                        if (validatedBounds.Right > referenceRight + 0.250001)
                                        {
                                            blocked++;
                                            break;
                                        }
                                        // The move is committed at once, so later pieces in the
                                        // same pass are checked against this new position.
                                        source[candidateIndex] = moved;
                                        placement = moved;
                                        slid = true;
                                        passMoves++;
                                        moves++;
                                        // Only the first 18 moves are recorded, which keeps the
                                        // summary line bounded.
                                        if (trace.Count < 18)
                                        {
                                            trace.Add($"{moved.Piece.Name}:{step:0.#}->{validatedBounds.Right:0.#}");
                                        }
                                    }
                                }
                            }
                        }
                        if (passMoves == 0)
                        {
                            break;
                        }
                        passState.pass++;
                    }
                    double compactedRight = this.GetMaxRight(source);
                    double compactedBottom = Enumerable.Max(Enumerable.DefaultIfEmpty<double>(Enumerable.Select<Rect, double>(Enumerable.Where<Rect>(Enumerable.Select<ExperimentalKernelPlacement, Rect>(source, this.GetBounds), (Rect r) => !r.IsEmpty), (Rect r) => r.Bottom), 0.0));
                    double gain = referenceRight - compactedRight;
                    // The required gain is 0.12% of the length, clamped to 5–35 mm. For example,
                    // 10000 mm needs 12 mm, and 2000 mm gives 2.4, which is raised to 5.
                    double requiredGain = Math.Max(5.0, Math.Min(35.0, referenceRight * 0.0012));
                    // The compacted layout is kept only with at least one move, enough gain and a
                    // strictly shorter length.
                    bool improved = moves > 0 && gain >= requiredGain && compactedRight + 0.001 < referenceRight;
                    if (improved)
                    {
                        acceptedRight = compactedRight;
                        acceptedBottom = compactedBottom;
                        summary634 = $"PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: attempted=si, applied=si, mode=all-pieces-transacted-left-slide, budget={budget.localBudgetSeconds634:0.#}s, passes={passes}, moves={moves}, tests={budget.tests634}/{budget.testLimit634}, blocked={blocked}, L={referenceRight:0.###}->{compactedRight:0.###}, gain={gain:0.###} mm, time={budget.watch634.Elapsed.TotalSeconds:0.###}s, hard-valid=incremental, trace={((trace.Count == 0) ? "-" : string.Join(">", trace))}.";
                        result = true;
                    }
                    else
                    {
                        // Rollback swaps the caller's list for the copy taken before any move,
                        // because source is passed by ref.
                        source = original;
                        acceptedRight = referenceRight;
                        acceptedBottom = Enumerable.Max(Enumerable.DefaultIfEmpty<double>(Enumerable.Select<Rect, double>(Enumerable.Where<Rect>(Enumerable.Select<ExperimentalKernelPlacement, Rect>(original, this.GetBounds), (Rect r) => !r.IsEmpty), (Rect r) => r.Bottom), 0.0));
                        summary634 = $"PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: attempted=si, applied=no, mode=all-pieces-transacted-left-slide, budget={budget.localBudgetSeconds634:0.#}s, passes={passes}, moves={moves}, tests={budget.tests634}/{budget.testLimit634}, blocked={blocked}, best-L={compactedRight:0.###}, required-gain={requiredGain:0.###} mm, time={budget.watch634.Elapsed.TotalSeconds:0.###}s, rollback=si, trace={((trace.Count == 0) ? "-" : string.Join(">", trace))}.";
                        result = false;
                    }
                }
                return result;
            }

            /// <summary>
            /// Pairs a placement's list position with its bounds; it is cached as the selector
            /// delegate used to build the pass order.
            /// </summary>
            internal IndexedBounds<int, Rect> ToIndexedBounds(ExperimentalKernelPlacement placement, int index)
            {
                return new IndexedBounds<int, Rect>(index, this.GetBounds(placement));
            }

            /// <summary>
            /// Checks a full layout without moving anything. It returns false with a short problem
            /// text on the first failure. In that case right and bottom hold only the maxima of the
            /// pieces checked so far.
            /// </summary>
            internal bool ValidateCandidateSet(IReadOnlyList<ExperimentalKernelPlacement> candidateSet, out double right, out double bottom, out string problem)
            {
                right = 0.0;
                bottom = 0.0;
                problem = "-";
                bool result;
                // A set that does not hold exactly one entry per piece is rejected before any
                // bounds are read.
                if (candidateSet.Count != this.run.context.pieces.Count)
                {
                    problem = $"incomplete={candidateSet.Count}/{this.run.context.pieces.Count}";
                    result = false;
                }
                else
                {
                    foreach (ExperimentalKernelPlacement placement in candidateSet)
                    {
                        Rect rect = this.GetBounds(placement);
                        // Only the vertical strip is checked here: empty bounds, a top above −0.25
                        // or a bottom past height + 0.25 count as outside. Left and right are not
                        // limited.
                        bool outside = rect.IsEmpty || rect.Top < -0.250001 || rect.Bottom > this.run.context.height + 0.250001;
                        if (outside)
                        {
                            problem = placement.Piece.Name + ":outside";
                            return false;
                        }
                        right = Math.Max(right, rect.Right);
                        bottom = Math.Max(bottom, rect.Bottom);
                        // Other pieces are excluded by reference, so the same placement object
                        // appearing twice would be left out of its own comparison both times.
                        List<ExperimentalKernelPlacement> others = Enumerable.ToList<ExperimentalKernelPlacement>(Enumerable.Where<ExperimentalKernelPlacement>(candidateSet, (ExperimentalKernelPlacement p) => !ReferenceEquals(p, placement)));
                        ExperimentalKernelValidationResult validation = this.run.context.options.KernelCandidateValidator(placement, others);
                        if (validation.IsInvalid)
                        {
                            // The report names the failing piece plus the pair and reason returned
                            // by the validator.
                            problem = $"{placement.Piece.Name}:{validation.Pair}:{validation.Reason}";
                            return false;
                        }
                    }
                    result = true;
                }
                return result;
            }
        }
    }
}
