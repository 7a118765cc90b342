/*
 * Tries to shorten an already hard-valid, complete piece-only layout by re-placing its pieces one
 * at a time with a beam search that may also try the opposite rotation of a piece. A baseline is
 * taken from the first complete, hard-valid result on the summary, and the root state starts with
 * every baseline piece still to place. Each step expands every beam state over a window of its
 * next remaining pieces, adds at most one rotated alternative, and keeps a few distinct children
 * for the next step. If no state finishes, the closure's completion routine is tried; the shortest
 * finished layout is published only if it beats the baseline and passes hard validation, otherwise
 * the piece-only result is kept. Elapsed time, counters, cancellation and exceptions are always
 * written back to the summary.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    private static void RunNfpLiteAdaptivePieceRotationBeam(IReadOnlyList<PieceGroup> groups, Summary summary,
    double areaHeight, double gapMm, Func<ExperimentalKernelPlacement, Rect> boundsProvider,
    Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
    double maximumMilliseconds, int beamWidth, int pieceWindow, int maximumExpandedPiecesPerState,
    int maximumAnchorsPerState, int maximumKernelChecks, int maximumKernelChecksPerStatePiece,
    Func<bool> externalStop)
    {
        var watch = Stopwatch.StartNew();
        // Beam width (1..4) and piece window (2..12) are clamped before the try block, so even the
        // early returns below leave these two values recorded on the summary.
        summary.NfpLiteAdaptiveRotationBeamWidth = Math.Clamp(beamWidth, 1, 4);
        summary.NfpLiteAdaptiveRotationPieceWindow = Math.Clamp(pieceWindow, 2, 12);
        try
        {
            // Without a validator no result could be hard-checked, so the method stops here and
            // records only the problem text.
            if (kernelValidator == null)
            {
                summary.NfpLiteAdaptiveRotationProblem = "kernel validator non disponibile"; return;
            }
            // Each source counts as usable only when it is flagged available and hard-valid and
            // has exactly one placement per requested piece.
            bool adaptiveSourceAvailable = summary.NfpLiteAdaptiveCandidateAvailable
                && summary.NfpLiteAdaptiveHardValid
                && summary.NfpLiteAdaptiveCandidatePlacements.Count == summary.RequestedPieces;
            bool portfolioComplete = summary.NfpLitePortfolioCandidateAvailable
                && summary.NfpLitePortfolioHardValid > 0
                && summary.NfpLitePortfolioBestPlacements.Count == summary.RequestedPieces;
            bool beamComplete = summary.NfpLiteBeamComplete
                && summary.NfpLiteBeamHardValid
                && summary.NfpLiteBeamCandidatePlacements.Count == summary.RequestedPieces;
            // This check does not feed the choice of list below, which falls back to
            // BestHardValidPlacements anyway; it only decides whether that last-resort list counts
            // as known hard-valid.
            bool portfolioV535Complete = summary.HardValidSolutions > 0
                && summary.BestHardValidPlacements.Count == summary.RequestedPieces
                && double.IsFinite(summary.BestHardValidLengthMm);
            // Priority order is adaptive, then portfolio, then micro-beam, then the best
            // hard-valid list; the source label on the next line follows the same order.
            var baselinePlacements = adaptiveSourceAvailable
                ? summary.NfpLiteAdaptiveCandidatePlacements
                : portfolioComplete ? summary.NfpLitePortfolioBestPlacements : beamComplete
                    ? summary.NfpLiteBeamCandidatePlacements : summary.BestHardValidPlacements;
            summary.NfpLiteAdaptiveRotationSource = adaptiveSourceAvailable ? "adaptive-527"
                : portfolioComplete ? "portfolio-526" : beamComplete ? "micro-beam-524" : "portfolio-535";
            bool sourceKnownHardValid = adaptiveSourceAvailable || portfolioComplete || beamComplete || portfolioV535Complete;
            summary.NfpLiteAdaptiveRotationPieceOnlyComplete = sourceKnownHardValid
                && baselinePlacements.Count == summary.RequestedPieces;
            // The last-resort list is rejected here when it is incomplete, empty or not known to
            // be hard-valid, so the search never starts from a partial layout.
            if (baselinePlacements.Count != summary.RequestedPieces || baselinePlacements.Count == 0 || !sourceKnownHardValid)
            {
                summary.NfpLiteAdaptiveRotationProblem = "candidato piece-only completo hard-valid non disponibile"; return;
            }
            // The budget is raised to at least 4000 ms whatever the caller passes; the finally
            // block compares against this raised value once this line has run.
            maximumMilliseconds = Math.Max(4000, maximumMilliseconds);
            maximumExpandedPiecesPerState = Math.Clamp(maximumExpandedPiecesPerState, 1, 6);
            maximumAnchorsPerState = Math.Clamp(maximumAnchorsPerState, 1, 10);
            maximumKernelChecks = Math.Clamp(maximumKernelChecks, 1, 8192);
            maximumKernelChecksPerStatePiece = Math.Clamp(maximumKernelChecksPerStatePiece, 1, 8);
            // Reserve is 6.7% of the budget clamped to 800..1600 ms. Example: 10000 ms gives 670,
            // raised to 800, so geometry stops at 9200 ms and rotation alternatives stop at 8300
            // ms; 30000 ms gives 2010, capped to 1600, so the deadlines are 28400 and 27500.
            double reserveMilliseconds = Math.Min(1600, Math.Max(800, maximumMilliseconds * 0.067));
            double geometryDeadlineMilliseconds = Math.Max(1200, maximumMilliseconds - reserveMilliseconds);
            double adaptiveCutoff = Math.Max(1000, geometryDeadlineMilliseconds - 900);

            // The search works on its own new list built through ClonePlacement, not on the
            // summary's source list.
            var baseline = baselinePlacements.Select(p => ClonePlacement(p, 0, 0)).ToList();
            // The length to beat is the adaptive stage's reported length when that stage is the
            // source and its value is finite; otherwise it is recomputed as the envelope of the
            // baseline.
            summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm = adaptiveSourceAvailable
                && double.IsFinite(summary.NfpLiteAdaptiveLengthMm)
                ? summary.NfpLiteAdaptiveLengthMm : ComputePlacementEnvelopeMm(baseline, boundsProvider);
            // ToDictionary throws if two groups share a piece; the catch block below then reports
            // it as the problem.
            var groupByPiece = groups.ToDictionary(g => g.Piece);
            // One cache with ordinal string keys is shared by every probe in the run through the
            // closure.
            var cache = new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
            // Probe counters go to a separate Summary so they can be copied into the
            // adaptive-rotation fields after the search.
            var probeSummary = new Summary();
            var closure = new AdaptiveRotationBeamClosure { groupByPiece = groupByPiece, baseline = baseline, sourceKnownHardValid = sourceKnownHardValid,
                adaptiveSourceAvailable = adaptiveSourceAvailable, geometryDeadlineMilliseconds = geometryDeadlineMilliseconds,
                probeSummary = probeSummary, cache = cache };
            // Run-wide inputs are bundled and passed by ref to the closure methods, so the methods
            // and this method act on the same variable.
            var locals = new AdaptiveRotationBeamLocals { externalStop = externalStop, areaHeight = areaHeight, gapMm = gapMm, boundsProvider = boundsProvider,
                summary = summary, watch = watch, maximumKernelChecks = maximumKernelChecks, kernelValidator = kernelValidator,
                maximumAnchorsPerState = maximumAnchorsPerState, maximumKernelChecksPerStatePiece = maximumKernelChecksPerStatePiece };
            AdaptiveRotationBeamState CompleteAdaptiveRotationState(AdaptiveRotationBeamState start) => closure.CompleteAdaptiveRotationState(start, ref locals);
            void Fallback(string reason) => closure.FallbackToPieceOnly(reason, ref locals);
            bool RotationStateCompleted(AdaptiveRotationBeamState s) => closure.IsRotationStateComplete(s);
            static bool SameRotationSignature(AdaptiveRotationBeamState a, AdaptiveRotationBeamState b)
                => string.Equals(a.PathSignature, b.PathSignature, StringComparison.Ordinal);
            // The root state has nothing placed, all baseline pieces remaining in baseline order,
            // zeroed counters and path signature "R".
            var states = new List<AdaptiveRotationBeamState>
            {
                new()
                {
                    Placed = new List<RectPlacement>(baseline.Count),
                    Remaining = baseline.Select(p => ClonePlacement(p, 0, 0)).ToList(),
                    CurrentRight = 0,
                    NfpSelections = 0,
                    BackboneSelections = 0,
                    TotalContacts = 0,
                    OrderDeviations = 0,
                    RotationDeviations = 0,
                    FallbackSelections = 0,
                    PathSignature = "R"
                }
            };
            bool cancelled = false;
            // The loop runs at most one step per baseline piece; it ends early on user stop, on
            // the geometry deadline, or when a step yields no children.
            for (int step = 0; step < baseline.Count; step++)
            {
                // The external stop is polled once per step; cancellation marks the run timed out
                // and later rolls it back without calling the fallback.
                if (externalStop?.Invoke() == true)
                {
                    cancelled = true;
                    summary.NfpLiteAdaptiveRotationTimedOut = true;
                    summary.NfpLiteAdaptiveRotationProblem = "interrotto dall'utente";
                    break;
                }
                if (watch.Elapsed.TotalMilliseconds >= geometryDeadlineMilliseconds)
                {
                    summary.NfpLiteAdaptiveRotationGeometryCutoff = true; break;
                }
                // Children and their keys are collected fresh for each step, across all states of
                // the current beam.
                var children = new List<AdaptiveRotationBeamState>(32);
                var childKeys = new HashSet<string>(StringComparer.Ordinal);
                var stepClosure = new AdaptiveRotationStepClosure { childKeys = childKeys, children = children, outerClosure = closure };
                foreach (var state in states)
                {
                    // Each state gets its own locals so the child-adding local function knows
                    // which parent it extends.
                    var stateLocals = new AdaptiveRotationStateLocals { state = state };
                    void AddAdaptiveRotationChild(AdaptiveRotationOption option, bool allowGeometry)
                        => stepClosure.AddAdaptiveRotationChild(option, allowGeometry, ref locals, ref stateLocals);
                    summary.NfpLiteAdaptiveRotationStatesExpanded++;
                    // Only the first pieces still in baseline order are candidates. Example:
                    // window 6 with 3 pieces remaining examines 3.
                    int window = Math.Min(summary.NfpLiteAdaptiveRotationPieceWindow, state.Remaining.Count);
                    var pieceOptions = new List<AdaptiveRotationOption>(window);
                    for (int choiceIndex = 0; choiceIndex < window; choiceIndex++)
                    {
                        if (watch.Elapsed.TotalMilliseconds >= geometryDeadlineMilliseconds)
                        {
                            summary.NfpLiteAdaptiveRotationGeometryCutoff = true; break;
                        }
                        var baselinePlacement = state.Remaining[choiceIndex];
                        // A piece is skipped when it has no group, when no variant matches its
                        // baseline rotation, or when that variant is taller than the area plus
                        // Epsilon.
                        if (!groupByPiece.TryGetValue(baselinePlacement.Piece, out var group)) continue;
                        var baselineVariant = FindVariant(group, baselinePlacement.RotationDeg);
                        if (baselineVariant == null || baselineVariant.LocalBounds.Height > areaHeight + Epsilon) continue;
                        // The counter counts attempted alternatives, so it rises even when the
                        // probe below returns null.
                        summary.NfpLiteAdaptiveRotationPieceAlternatives++;
                        var baselineProbe = BuildShadowBackboneProbe(group, baselineVariant, state.Placed,
                            state.CurrentRight, areaHeight, gapMm, boundsProvider);
                        if (baselineProbe == null) continue;
                        pieceOptions.Add(new AdaptiveRotationOption
                        {
                            ChoiceIndex = choiceIndex,
                            BaselinePlacement = baselinePlacement,
                            Group = group,
                            Variant = baselineVariant,
                            Backbone = baselineProbe,
                            IsRotationAlternative = false
                        });
                    }
                    // At most maximumExpandedPiecesPerState of the probed options become children,
                    // each allowed geometric placement.
                    var selected = SelectAdaptiveRotationPieceOptions(pieceOptions,
                        maximumExpandedPiecesPerState);
                    foreach (var option in selected)
                    {
                        AddAdaptiveRotationChild(option, true);
                    }
                    // Rotation alternatives are capped run-wide at 60 tries and 48 branches, and
                    // stop at the adaptive cutoff so that time is left before the geometry
                    // deadline.
                    if (summary.NfpLiteAdaptiveRotationAlternatives < 60
                        && summary.NfpLiteAdaptiveRotationBranches < 48
                        && watch.Elapsed.TotalMilliseconds < adaptiveCutoff)
                    {
                        // Only one rotated try per state: the selected option with the smallest
                        // envelope, then the smallest right edge, then the most contacts.
                        var shortest = selected.OrderBy(o => o.Backbone.EnvelopeMm)
                            .ThenBy(o => o.Backbone.Bounds.Right)
                            .ThenByDescending(o => o.Backbone.Contacts).FirstOrDefault();
                        if (shortest != null)
                        {
                            // The rotated variant must also fit the area height; the try counter
                            // rises before its probe, as above.
                            var rotated = FindOppositeDistinctVariant(shortest.Group, shortest.Variant);
                            if (rotated != null && rotated.LocalBounds.Height <= areaHeight + Epsilon)
                            {
                                summary.NfpLiteAdaptiveRotationAlternatives++;
                                var rotatedProbe = BuildShadowBackboneProbe(shortest.Group, rotated,
                                    state.Placed, state.CurrentRight, areaHeight, gapMm, boundsProvider);
                                if (rotatedProbe != null)
                                {
                                    var rotationOption = new AdaptiveRotationOption
                                    {
                                        ChoiceIndex = shortest.ChoiceIndex,
                                        BaselinePlacement = shortest.BaselinePlacement,
                                        Group = shortest.Group,
                                        Variant = rotated,
                                        Backbone = rotatedProbe,
                                        IsRotationAlternative = true
                                    };
                                    // The rotated option becomes a child only if it beats the
                                    // unrotated one, and geometry is allowed only while one more
                                    // branch stays under 48; at 47 branches, 48 < 48 is false.
                                    if (IsAdaptiveRotationOptionBetter(rotationOption, shortest))
                                        AddAdaptiveRotationChild(rotationOption,
                                            summary.NfpLiteAdaptiveRotationBranches + 1 < 48);
                                }
                            }
                        }
                    }
                }
                // A step with no children ends the search; a time cutoff needs no extra message,
                // while any other cause records the step index.
                if (children.Count == 0)
                {
                    if (summary.NfpLiteAdaptiveRotationGeometryCutoff) break;
                    summary.NfpLiteAdaptiveRotationProblem = "nessuna espansione valida al passo " + step.ToString(CultureInfo.InvariantCulture);
                    break;
                }

                // Beam selection keeps the best child without rotation changes first, then the
                // best child with rotation changes if its path signature differs. The remaining
                // slots are filled in comparer order, skipping repeated signatures. Example: with
                // width 1 and both kinds present, only the zero-deviation child survives.
                var zero = children.Where(c => c.RotationDeviations == 0)
                    .OrderBy(c => c, AdaptiveRotationBeamStateComparer.Instance).FirstOrDefault();
                var nonzero = children.Where(c => c.RotationDeviations > 0)
                    .OrderBy(c => c, AdaptiveRotationBeamStateComparer.Instance).FirstOrDefault();
                var nextStates = new List<AdaptiveRotationBeamState>(summary.NfpLiteAdaptiveRotationBeamWidth);
                if (zero != null) nextStates.Add(zero);
                if (nonzero != null && nextStates.Count < summary.NfpLiteAdaptiveRotationBeamWidth
                    && !nextStates.Any(s => SameRotationSignature(s, nonzero))) nextStates.Add(nonzero);
                foreach (var child in children.OrderBy(c => c, AdaptiveRotationBeamStateComparer.Instance))
                {
                    if (nextStates.Count >= summary.NfpLiteAdaptiveRotationBeamWidth) break;
                    if (!nextStates.Any(s => string.Equals(s.PathSignature, child.PathSignature, StringComparison.Ordinal)))
                        nextStates.Add(child);
                }
                // Every child that did not enter the next beam counts as pruned.
                summary.NfpLiteAdaptiveRotationPrunedStates += Math.Max(0, children.Count - nextStates.Count);
                states = nextStates;
                // Progress is the largest number of pieces placed by any surviving state.
                summary.NfpLiteAdaptiveRotationPieces = states.Count == 0 ? step : states.Max(s => s.Placed.Count);
            }
            summary.NfpLiteAdaptiveRotationPiecesBeforeFallback = states.Count == 0 ? 0
                : states.Max(s => s.Placed.Count);
            // When the beam stopped short without cancellation, each surviving state, best first,
            // is handed to the completion routine.
            if (!states.Any(RotationStateCompleted) && !cancelled && states.Count > 0)
            {
                var completedFallback = new List<AdaptiveRotationBeamState>(states.Count);
                foreach (var state in states.OrderBy(s => s, AdaptiveRotationBeamStateComparer.Instance))
                {
                    var completedState = CompleteAdaptiveRotationState(state);
                    // Only completions with nothing remaining and exactly one placement per
                    // baseline piece are accepted; if none qualify, the unfinished beam is kept
                    // and the run falls back below.
                    if (completedState != null && completedState.Remaining.Count == 0
                        && completedState.Placed.Count == baseline.Count)
                    {
                        completedFallback.Add(completedState);
                    }
                }
                if (completedFallback.Count > 0)
                {
                    states = completedFallback;
                    summary.NfpLiteAdaptiveRotationFallbackCompleted = true;
                    summary.NfpLiteAdaptiveRotationPieces = baseline.Count;
                }
            }
            // Probe counters are copied over; the geometry cutoff is OR-ed so that a cutoff seen
            // by either the step loop or a probe is kept.
            summary.NfpLiteAdaptiveRotationPairRequests = probeSummary.NfpLiteBeamPairRequests;
            summary.NfpLiteAdaptiveRotationCacheEntries = cache.Count;
            summary.NfpLiteAdaptiveRotationCacheHits = probeSummary.NfpLiteBeamCacheHits;
            summary.NfpLiteAdaptiveRotationCacheMisses = probeSummary.NfpLiteBeamCacheMisses;
            summary.NfpLiteAdaptiveRotationGeneratedOffsets = probeSummary.NfpLiteBeamGeneratedOffsets;
            summary.NfpLiteAdaptiveRotationCandidatePoses = probeSummary.NfpLiteBeamCandidatePoses;
            summary.NfpLiteAdaptiveRotationKernelChecks = probeSummary.NfpLiteBeamKernelChecks;
            summary.NfpLiteAdaptiveRotationKernelValid = probeSummary.NfpLiteBeamKernelValid;
            summary.NfpLiteAdaptiveRotationGeometryCutoff |= probeSummary.NfpLiteBeamGeometryCutoff;
            bool completed = states.Count > 0 && states.Any(RotationStateCompleted);
            // After cancellation the run is only marked rolled back; no fallback reason is written
            // over the user-stop message.
            if (cancelled)
            {
                summary.NfpLiteAdaptiveRotationRolledBack = true;
                return;
            }
            if (!completed)
            {
                Fallback("ricerca rotation incompleta; mantenuto piece-only hard-valid"); return;
            }
            // The best result is the finished state with the smallest right edge, with ties broken
            // by the beam comparer.
            var best = states.Where(s => s.Remaining.Count == 0).OrderBy(s => s.CurrentRight).ThenBy(s => s, AdaptiveRotationBeamStateComparer.Instance).First();
            summary.NfpLiteAdaptiveRotationFallbackTailPieces = best.FallbackSelections;
            // A gain must exceed 0.05 mm. Example: piece-only 1000.00 and best 999.96 gives 999.96
            // >= 999.95, so the piece-only result is kept with an empty reason.
            if (best.CurrentRight >= summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm - 0.05)
            {
                Fallback(string.Empty); return;
            }
            var candidate = best.Placed.Select(p => ClonePlacement(p.Placement, 0, 0)).ToList();
            // Hard validation uses the same stopwatch and the raised total budget, and running out
            // of time counts as failure even if no overlap was found.
            if (!HardValidatePlacements(candidate, areaHeight, boundsProvider, kernelValidator,
                watch, maximumMilliseconds, out bool validationCutoff) || validationCutoff)
            {
                Fallback(validationCutoff ? "validazione rotation fuori budget; mantenuto piece-only hard-valid"
                    : "validazione rotation fallita; mantenuto piece-only hard-valid"); return;
            }
            // From here on the rotation result replaces the piece-only choice; the gain is always
            // above 0.05 mm because of the threshold check above.
            summary.NfpLiteAdaptiveRotationSelectedPieceOnly = false;
            summary.NfpLiteAdaptiveRotationLengthMm = best.CurrentRight;
            summary.NfpLiteAdaptiveRotationOrderDeviations = best.OrderDeviations;
            summary.NfpLiteAdaptiveRotationDeviations = best.RotationDeviations;
            summary.NfpLiteAdaptiveRotationNfpSelections = best.NfpSelections;
            summary.NfpLiteAdaptiveRotationBackboneSelections = best.BackboneSelections;
            summary.NfpLiteAdaptiveRotationGainMm = summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm
                - summary.NfpLiteAdaptiveRotationLengthMm;
            summary.NfpLiteAdaptiveRotationPieces = baseline.Count;
            summary.NfpLiteAdaptiveRotationComplete = true;
            summary.NfpLiteAdaptiveRotationHardValid = true;
            summary.NfpLiteAdaptiveRotationCandidateAvailable = true;
            // The candidate list is cleared before refilling, so no earlier entries stay mixed in.
            summary.NfpLiteAdaptiveRotationCandidatePlacements.Clear();
            foreach (var p in candidate)
                summary.NfpLiteAdaptiveRotationCandidatePlacements.Add(ClonePlacement(p, 0, 0));
        }
        catch (Exception ex)
        {
            // Any exception marks the run rolled back, with no valid candidate, and records the
            // exception type and message; other fields already set keep their values.
            summary.NfpLiteAdaptiveRotationRolledBack = true;
            summary.NfpLiteAdaptiveRotationHardValid = false;
            summary.NfpLiteAdaptiveRotationCandidateAvailable = false;
            summary.NfpLiteAdaptiveRotationProblem = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // Elapsed time is recorded on every exit, including early returns. Before the budget
            // is raised, the time-out test compares against the caller's original budget.
            watch.Stop();
            summary.NfpLiteAdaptiveRotationElapsedMilliseconds = watch.Elapsed.TotalMilliseconds;
            if (watch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
            {
                summary.NfpLiteAdaptiveRotationTimedOut = true;
            }
        }
    }
}
