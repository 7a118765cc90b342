/*
 * Builds a multi-line diagnostic text for one fast nesting run from the fields of a Summary. It
 * computes a few derived values first: a clamped elapsed time, a completion rate, the best lengths
 * shown as text, an elite label and policy results per label. It then concatenates five labelled
 * sections, each reporting counters, lengths, yes/no flags and a problem text. Booleans are
 * written as "si" or "no". A blank problem text is written as "-". The sections are joined with
 * "\n".
 */
using System;
using System.Globalization;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    public static string BuildSummary(Summary summary)
    {
        // Clamps the elapsed time to at least one millisecond so the rate below never divides by
        // zero. For example, 30000 ms gives 30 s, and 0 ms gives 0.001 s.
        double seconds = Math.Max(0.001, summary.ElapsedMilliseconds / 1000.0);
        // Complete solutions are scaled to a per-minute rate. For example, 12 complete solutions
        // in 30 s gives 12 * 60 / 30 = 24/min. With the clamp, 3 solutions at 0 ms gives
        // 180000/min.
        double completedPerMinute = summary.CompleteSolutions * 60.0 / seconds;
        // A NaN or infinite length is shown as "-" rather than a number. A finite value is rounded
        // to at most three decimals with invariant culture, so 1234.56789 becomes "1234.568 mm"
        // and 1200 becomes "1200 mm".
        string approx = double.IsFinite(summary.BestApproximateLengthMm)
            ? summary.BestApproximateLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm"
            : "-";
        // Same formatting as the approximate length. This string is reused in both the first and
        // second sections.
        string hard = double.IsFinite(summary.BestHardValidLengthMm)
            ? summary.BestHardValidLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm"
            : "-";
        // Calls BuildPolicySummary once for each of four fixed labels, in the order LENGTH,
        // CONTACT, INTERLOCK, BOTTOM. The results are joined with " | ", and the whole text is
        // later wrapped in brackets as policy-best.
        string policySummary = BuildPolicySummary(summary, "LENGTH") + " | "
                                + BuildPolicySummary(summary, "CONTACT") + " | "
                                + BuildPolicySummary(summary, "INTERLOCK") + " | "
                                + BuildPolicySummary(summary, "BOTTOM");
        // The elite label is "length@seed" with no unit, for example "980.5@someSeed". When the
        // length is not finite, the whole label collapses to "-" and the seed name is dropped.
        string elite = double.IsFinite(summary.EliteLengthMm)
            ? summary.EliteLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "@" + summary.EliteSeedName
            : "-";

        // Inside string.Concat, "+" binds tighter than the commas. Each run of "+"-joined literals
        // is therefore one argument, and the commas only separate the pieces that hold conditional
        // text. The interpolated numeric holes use the current culture. The explicit ToString
        // calls above use invariant culture. The rate is printed with two decimals and the other
        // times with up to three. Several counters are printed as slash-separated triples or pairs
        // in the order they appear in the interpolation.
        string v38 = string.Concat("PATCH 517 FAST NEST V3.8 PILOT: mode=coordinated-late-pair-decision-branching, "
              + $"pezzi={summary.RequestedPieces}, varianti={summary.RotationVariants}, "
              + $"ordini={summary.OrdersAttempted}, complete={summary.CompleteSolutions}, uniche={summary.UniqueSolutions}, "
              + $"hard-test={summary.HardValidationAttempts}, hard-valid={summary.HardValidSolutions}, "
              + $"first-complete={summary.FirstCompleteMilliseconds:0.###}ms, tempo={summary.ElapsedMilliseconds:0.###}ms, "
              + $"decoder-rate={completedPerMinute:0.##}/min, candidati={summary.CandidatePositions}, "
              + $"feature={summary.FeatureContactCandidates}, shortlist={summary.ShortlistCandidates}, "
              + $"kernel-candidate={summary.KernelCandidateChecks}/{summary.KernelCandidateRejects}/{summary.KernelCandidateAccepted}, "
              + $"bounds-overlap-validi={summary.OverlappingBoundsAccepted}, polygon-place={summary.PolygonPlacements}, "
              + $"rect-place={summary.RectangleFallbackPlacements}, backbone-only={summary.BackboneOnlyPlacements}, "
              + $"order-cutoff={summary.OrderBudgetCutoffs}, elite-neighborhood={summary.EliteNeighborhoodOrders}, "
              + $"elite-archive={summary.EliteArchiveCount}, elite-local={summary.EliteLocalOrders}, "
              + $"elite-cross={summary.EliteCrossoverOrders}, elite-rot={summary.EliteRotationOrders}, "
              + $"elite-branch={summary.EliteBranchOrders}/{summary.EliteBranchApplied}/{summary.EliteBranchSkipped}, "
              + $"elite-pair-branch={summary.ElitePairBranchOrders}/{summary.ElitePairBranchApplied}/{summary.ElitePairBranchSkipped}, "
              + $"elite-updates={summary.EliteUpdates}, elite={elite}, "
              + $"shortlist-max={summary.MaximumShortlistPerPiece}, "
              + $"kernel-max-piece={summary.MaximumKernelChecksPerPiece}, rect-checks={summary.RectangleChecks}, "
              + $"gap-conservativo={summary.SafetyGapMm:0.###}mm, best-approx={approx}@{summary.BestApproximateSeed}, "
              + $"best-hard={hard}@{summary.BestHardValidSeed}, policy-best=[{policySummary}], "
              + "timeout=", summary.TimedOut ? "si" : "no",
              ", applicato=no, problema=", string.IsNullOrWhiteSpace(summary.Problem) ? "-" : summary.Problem, ".");

        // The second section repeats several counters from the first one: the archive size, the
        // operator order counts, the complete and unique counts, the first-complete time and the
        // best hard-valid length. It groups them with the portfolio run statistics, printing runs
        // as started/completed and best updates as approximate/hard. The source trace is inserted
        // as it is, with no blank check.
        string v5Patch535 = string.Concat("PATCH 535 COMPLETE-SOLUTION PORTFOLIO: mode=multi-elite-best-so-far, "
              + $"archive={summary.EliteArchiveCount}, sources={summary.CompletePortfolioEliteSourcesVisited}, "
              + $"runs={summary.CompletePortfolioRunsStarted}/{summary.CompletePortfolioRunsCompleted}, "
              + $"operators=local:{summary.EliteLocalOrders},cross:{summary.EliteCrossoverOrders},"
              + $"rot:{summary.EliteRotationOrders},pair:{summary.ElitePairBranchOrders}, "
              + $"best-updates={summary.CompletePortfolioApproxBestUpdates}/"
              + $"{summary.CompletePortfolioHardBestUpdates}, "
              + $"complete={summary.CompleteSolutions}, unique={summary.UniqueSolutions}, "
              + $"first-complete={summary.FirstCompleteMilliseconds:0.###}ms, "
              + $"best-hard={hard}@{summary.BestHardValidSeed}, "
              + "trace=", summary.CompletePortfolioSourceTrace,
              ", applicato=dalla-pipeline-solo-se-selezionato.");

        // The third section reports the beam search statistics and the lengths measured at each
        // stage (baseline, greedy, backbone, alternative and after the beam). These lengths are
        // formatted directly in the interpolation, with no finiteness check, unlike the best
        // lengths computed above. The four flags are each written as a separate si/no argument.
        string v5Patch536 = string.Concat("PATCH 524 FAST NEST GEOMETRY-AWARE MICRO BEAM: mode=skipped-PATCH536, "
              + $"beam-width={summary.NfpLiteBeamWidth}, "
              + $"pieces={summary.NfpLiteBeamPieces}/{summary.RequestedPieces}, "
              + $"states-expanded={summary.NfpLiteBeamStatesExpanded}, "
              + $"backbone-branches={summary.NfpLiteBeamBackboneBranches}, "
              + $"nfp-branches={summary.NfpLiteBeamNfpBranches}, "
              + $"beam-pruned={summary.NfpLiteBeamPrunedStates}, "
              + $"pair-requests={summary.NfpLiteBeamPairRequests}, "
              + $"cache-entry={summary.NfpLiteBeamCacheEntries}, "
              + $"cache-hit={summary.NfpLiteBeamCacheHits}, cache-miss={summary.NfpLiteBeamCacheMisses}, "
              + $"offsets={summary.NfpLiteBeamGeneratedOffsets}, "
              + $"nfp-candidates={summary.NfpLiteBeamCandidatePoses}, "
              + $"kernel={summary.NfpLiteBeamKernelChecks}/{summary.NfpLiteBeamKernelValid}, "
              + $"best-nfp-selected={summary.NfpLiteBeamBestNfpSelections}, "
              + $"alt-nfp-selected={summary.NfpLiteBeamAlternativeNfpSelections}, "
              + $"L-baseline={summary.NfpLiteBeamLengthBaselineMm:0.###} mm, "
              + $"L-greedy={summary.NfpLiteBeamLengthGreedyMm:0.###} mm, "
              + $"L-backbone={summary.NfpLiteBeamLengthBackboneMm:0.###} mm, "
              + $"L-alt={summary.NfpLiteBeamLengthAlternativeMm:0.###} mm, "
              + $"L-beam={summary.NfpLiteBeamLengthAfterMm:0.###} mm, "
              + $"gain={summary.NfpLiteBeamGainMm:0.###} mm, "
              + "complete=", summary.NfpLiteBeamComplete ? "si" : "no",
              ", hard-valid=", summary.NfpLiteBeamHardValid ? "si" : "no",
              ", geometry-cutoff=", summary.NfpLiteBeamGeometryCutoff ? "si" : "no",
              ", rollback=", summary.NfpLiteBeamRolledBack ? "si" : "no", ", "
              + $"tempo={summary.NfpLiteBeamElapsedMilliseconds:0.###}ms, "
              + "timeout=", summary.NfpLiteBeamTimedOut ? "si" : "no",
              ", applicato=no, problema=", string.IsNullOrWhiteSpace(summary.NfpLiteBeamProblem) ? "-" : summary.NfpLiteBeamProblem, ".");

        // The piece-only length is printed twice, as piece-only-L near the start and as
        // L-piece-only further on. The lone ", " arguments between the conditional pieces keep the
        // separators in place, because those pieces cannot join a "+" chain.
        string patch528a = string.Concat("PATCH 528A FAST ADAPTIVE ROTATION BUDGETED COMPLETION: "
              + "mode=candidate-incumbent, piece-only-complete=", summary.NfpLiteAdaptiveRotationPieceOnlyComplete ? "si" : "no",
              ", piece-only-source=", summary.NfpLiteAdaptiveRotationSource,
              ", ", $"piece-only-L={summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm:0.###} mm, "
              + $"beam-width={summary.NfpLiteAdaptiveRotationBeamWidth}, piece-window={summary.NfpLiteAdaptiveRotationPieceWindow}, "
              + $"pieces={summary.NfpLiteAdaptiveRotationPieces}/{summary.RequestedPieces}, "
              + $"states-expanded={summary.NfpLiteAdaptiveRotationStatesExpanded}, "
              + $"piece-alternatives={summary.NfpLiteAdaptiveRotationPieceAlternatives}, "
              + $"rotation-alternatives={summary.NfpLiteAdaptiveRotationAlternatives}, "
              + $"rotation-branches={summary.NfpLiteAdaptiveRotationBranches}, "
              + $"rotation-deviations={summary.NfpLiteAdaptiveRotationDeviations}, "
              + $"order-deviations={summary.NfpLiteAdaptiveRotationOrderDeviations}, "
              + $"backbone-branches={summary.NfpLiteAdaptiveRotationBackboneBranches}, "
              + $"nfp-branches={summary.NfpLiteAdaptiveRotationNfpBranches}, "
              + $"beam-pruned={summary.NfpLiteAdaptiveRotationPrunedStates}, "
              + $"pair-requests={summary.NfpLiteAdaptiveRotationPairRequests}, "
              + $"cache-entry={summary.NfpLiteAdaptiveRotationCacheEntries}, "
              + $"cache-hit={summary.NfpLiteAdaptiveRotationCacheHits}, cache-miss={summary.NfpLiteAdaptiveRotationCacheMisses}, "
              + $"offsets={summary.NfpLiteAdaptiveRotationGeneratedOffsets}, "
              + $"nfp-candidates={summary.NfpLiteAdaptiveRotationCandidatePoses}, "
              + $"kernel={summary.NfpLiteAdaptiveRotationKernelChecks}/{summary.NfpLiteAdaptiveRotationKernelValid}, "
              + $"nfp-selected={summary.NfpLiteAdaptiveRotationNfpSelections}, "
              + $"backbone-selected={summary.NfpLiteAdaptiveRotationBackboneSelections}, "
              + $"adaptive-pieces={summary.NfpLiteAdaptiveRotationPiecesBeforeFallback}, "
              + $"fallback-tail-pieces={summary.NfpLiteAdaptiveRotationFallbackTailPieces}, "
              + "fallback-complete=", summary.NfpLiteAdaptiveRotationFallbackCompleted ? "si" : "no",
              ", selected-piece-only=", summary.NfpLiteAdaptiveRotationSelectedPieceOnly ? "si" : "no", ", ",
              $"L-piece-only={summary.NfpLiteAdaptiveRotationPieceOnlyLengthMm:0.###} mm, "
              + "L-piece-rotation=", double.IsFinite(summary.NfpLiteAdaptiveRotationLengthMm)
                  ? summary.NfpLiteAdaptiveRotationLengthMm.ToString("0.###", CultureInfo.InvariantCulture)
                  : "-", " mm, "
              + $"gain={summary.NfpLiteAdaptiveRotationGainMm:0.###} mm, "
              + "complete=", summary.NfpLiteAdaptiveRotationComplete ? "si" : "no",
              ", hard-valid=", summary.NfpLiteAdaptiveRotationHardValid ? "si" : "no",
              ", candidate-available=", summary.NfpLiteAdaptiveRotationCandidateAvailable ? "si" : "no",
              ", geometry-cutoff=", summary.NfpLiteAdaptiveRotationGeometryCutoff ? "si" : "no",
              ", rollback=", summary.NfpLiteAdaptiveRotationRolledBack ? "si" : "no", ", "
              + $"tempo={summary.NfpLiteAdaptiveRotationElapsedMilliseconds:0.###}ms, "
              + "timeout=", summary.NfpLiteAdaptiveRotationTimedOut ? "si" : "no",
              ", applicato=dal-selettore-PATCH536-se-migliore, problema=",
              string.IsNullOrWhiteSpace(summary.NfpLiteAdaptiveRotationProblem) ? "-" : summary.NfpLiteAdaptiveRotationProblem, ".");

        // Ordinary "+" concatenation is used here, not string.Concat. The lists of skipped and
        // active labels are fixed text. Only the availability flag and the source name come from
        // the summary.
        string patch536 = "PATCH 536 FAST PATH CONSOLIDATION: mode=active, "
              + "skipped=520,521,522A,523,524,525,526,527, active=535+528A, "
              + "adaptive-order-available=" + (summary.NfpLiteAdaptiveRotationCandidateAvailable ? "si" : "no")
              + ", source=" + summary.NfpLiteAdaptiveRotationSource + ".";

        // The order of the sections is fixed: the first section, then the portfolio, the beam, the
        // adaptive-rotation section and the consolidation line. The separator is a literal "\n",
        // not Environment.NewLine, so the text is the same on every platform. There is no trailing
        // newline after the last section.
        return v38 + "\n" + v5Patch535 + "\n" + v5Patch536 + "\n" + patch528a + "\n" + patch536;
    }
}
