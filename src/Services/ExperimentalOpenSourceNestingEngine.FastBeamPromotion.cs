/*
 * Checks a beam-search placement set held on a pilot summary against independent bounds and a
 * kernel validator, writes the outcome back onto that same summary, and builds a one-line text
 * ranking that candidate against two other results. ValidateFastBeamCandidatePromotion has to run
 * first, because BuildFastBeamSelectorComparison reads the NfpLitePromotionCandidateAdded and
 * NfpLitePromotionIndependentLengthMm values it sets. Validation goes through piece-set
 * completeness, area containment, pairwise kernel checks, length agreement and the baseline
 * comparison in that order, and the problem text names the first stage that fails. The comparison
 * text reports a ranking but always states that the fast result was not applied.
 */
using System.Globalization;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// Every promotion field is reset first, so a reused summary never keeps values from an
        /// earlier run, and each early return leaves the later fields at these defaults.
        /// </summary>
        private static void ValidateFastBeamCandidatePromotion(
            FastNestingV3Pilot.Summary summary,
            IReadOnlyList<IsoPiece> expectedPieces,
            double areaWidth,
            double areaHeight,
            Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator)
        {
            summary.NfpLitePromotionPlacements = 0;
            summary.NfpLitePromotionInvalidPairs = 0;
            summary.NfpLitePromotionOutsidePieces = 0;
            summary.NfpLitePromotionSelectorRank = 0;
            // The candidate count is fixed at 2, and the rank stays 0 unless the candidate turns
            // out hard-valid.
            summary.NfpLitePromotionSelectorCandidates = 2;
            summary.NfpLitePromotionPilotLengthMm = summary.NfpLiteBeamLengthAfterMm;
            summary.NfpLitePromotionIndependentLengthMm = 0.0;
            summary.NfpLitePromotionIndependentHeightMm = 0.0;
            summary.NfpLitePromotionComplete = false;
            summary.NfpLitePromotionHardValid = false;
            summary.NfpLitePromotionLengthConsistent = false;
            summary.NfpLitePromotionCandidateAdded = false;
            summary.NfpLitePromotionProblem = string.Empty;

            // Without both callbacks nothing can be checked independently, so only the problem
            // text is set and every flag stays false.
            if (boundsProvider is null || kernelValidator is null)
            {
                summary.NfpLitePromotionProblem = "bounds/kernel industriale non disponibile";
                return;
            }

            // Each beam pose is copied into a kernel placement, so the bounds provider and the
            // validator work on a list built here rather than on the summary's own collection.
            var candidate = summary.NfpLiteBeamCandidatePlacements
                .Select(placement => new ExperimentalKernelPlacement
                {
                    Piece = placement.Piece,
                    OffsetX = placement.OffsetX,
                    OffsetY = placement.OffsetY,
                    RotationDeg = placement.RotationDeg
                })
                .ToList();
            summary.NfpLitePromotionPlacements = candidate.Count;
            if (candidate.Count == 0)
            {
                summary.NfpLitePromotionProblem = "micro-beam non ha esposto pose candidate";
                return;
            }

            // The set counts as complete only when the counts match, the sets are equal and there
            // is no duplicate or unexpected piece. For example, expected {A, B} with candidate A,
            // A matches on count 2, but the set holds 1 piece and a duplicate was seen, so it is
            // incomplete.
            var expectedSet = new HashSet<IsoPiece>(expectedPieces);
            var candidateSet = new HashSet<IsoPiece>();
            bool duplicatePieces = false;
            bool unknownPieces = false;
            foreach (var placement in candidate)
            {
                if (!candidateSet.Add(placement.Piece))
                {
                    duplicatePieces = true;
                }
                if (!expectedSet.Contains(placement.Piece))
                {
                    unknownPieces = true;
                }
            }
            summary.NfpLitePromotionComplete = candidate.Count == expectedPieces.Count &&
                candidateSet.Count == expectedSet.Count &&
                expectedSet.All(candidateSet.Contains) &&
                !duplicatePieces &&
                !unknownPieces;

            // Both values start at negative infinity so the first non-empty bounds set them. If
            // every bounds result is empty they stay infinite, and they are reported as 0 below.
            double independentLength = double.NegativeInfinity;
            double independentHeight = double.NegativeInfinity;
            var outsidePieces = new HashSet<IsoPiece>();
            foreach (var placement in candidate)
            {
                var bounds = boundsProvider(placement);
                // Each edge gets a 0.001 tolerance, and empty bounds count as outside. When
                // areaWidth is 0 or less the right edge is not checked and only the height limits
                // apply.
                if (bounds.IsEmpty ||
                    bounds.Left < -0.001 ||
                    bounds.Top < -0.001 ||
                    bounds.Bottom > areaHeight + 0.001 ||
                    (areaWidth > 0.0 && bounds.Right > areaWidth + 0.001))
                {
                    outsidePieces.Add(placement.Piece);
                }
                if (!bounds.IsEmpty)
                {
                    independentLength = Math.Max(independentLength, bounds.Right);
                    independentHeight = Math.Max(independentHeight, bounds.Bottom);
                }
            }
            summary.NfpLitePromotionOutsidePieces = outsidePieces.Count;
            summary.NfpLitePromotionIndependentLengthMm = double.IsFinite(independentLength) ? Math.Max(0.0, independentLength) : 0.0;
            summary.NfpLitePromotionIndependentHeightMm = double.IsFinite(independentHeight) ? Math.Max(0.0, independentHeight) : 0.0;

            // Pair keys compare case-insensitively. Together with the left/right ordering below,
            // this makes "B<->A" and "A<->B", reported from both sides, count as one pair.
            var invalidPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Kernel checks run only for a complete set lying wholly inside the area. Otherwise
            // the invalid-pair count stays 0, but HardValid is false anyway.
            if (summary.NfpLitePromotionComplete && outsidePieces.Count == 0)
            {
                for (int index = 0; index < candidate.Count; index++)
                {
                    // Each placement is checked against all the others, so the validator is called
                    // n times with n−1 competitors each time.
                    var competitors = candidate.Where((_, candidateIndex) => candidateIndex != index).ToList();
                    var result = kernelValidator(candidate[index], competitors);
                    if (!result.IsInvalid)
                    {
                        continue;
                    }

                    string pair = (result.Pair ?? string.Empty).Trim();
                    // An empty, whitespace-only or "-" pair label is replaced by the piece name,
                    // or by "piece-{index}" when the name is null.
                    if (string.IsNullOrWhiteSpace(pair) || pair == "-")
                    {
                        pair = candidate[index].Piece.Name ?? $"piece-{index}";
                    }
                    int separator = pair.IndexOf("<->", StringComparison.Ordinal);
                    // The separator must have text before it, so a label like "<->B" is kept as it
                    // is.
                    if (separator > 0)
                    {
                        string left = pair[..separator].Trim();
                        string right = pair[(separator + 3)..].Trim();
                        if (string.Compare(left, right, StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            (left, right) = (right, left);
                        }
                        pair = $"{left}<->{right}";
                    }
                    invalidPairs.Add(pair);
                }
            }
            summary.NfpLitePromotionInvalidPairs = invalidPairs.Count;

            // The tolerance is the larger of 0.5 mm and a millionth of the pilot length. A 2000 mm
            // pilot gives 0.5 mm, and the relative term only takes over above 500000 mm.
            double lengthTolerance = Math.Max(0.5, Math.Abs(summary.NfpLitePromotionPilotLengthMm) * 1e-6);
            // The independent length must be positive, so a set whose bounds were all empty is
            // never consistent.
            summary.NfpLitePromotionLengthConsistent = summary.NfpLitePromotionIndependentLengthMm > 0.0 &&
                Math.Abs(summary.NfpLitePromotionIndependentLengthMm - summary.NfpLitePromotionPilotLengthMm) <= lengthTolerance;
            summary.NfpLitePromotionHardValid = summary.NfpLitePromotionComplete &&
                summary.NfpLitePromotionOutsidePieces == 0 &&
                summary.NfpLitePromotionInvalidPairs == 0;
            if (summary.NfpLitePromotionHardValid)
            {
                // Rank 1 means the candidate beats the baseline by more than 0.05 mm. With a
                // baseline of 1000, a length of 999.9 gives 999.95 < 1000 and rank 1, while 999.96
                // gives 1000.01 and rank 2.
                summary.NfpLitePromotionSelectorRank =
                    summary.NfpLitePromotionIndependentLengthMm + 0.05 < summary.NfpLiteBeamLengthBaselineMm ? 1 : 2;
            }
            // The same 0.05 mm margin decides whether the candidate is added. It must also be
            // hard-valid and agree with the pilot length.
            summary.NfpLitePromotionCandidateAdded = summary.NfpLitePromotionHardValid &&
                summary.NfpLitePromotionLengthConsistent &&
                summary.NfpLitePromotionIndependentLengthMm + 0.05 < summary.NfpLiteBeamLengthBaselineMm;

            // The messages follow a fixed priority and only the first failure is recorded. The
            // final check sets no return because it is the last one.
            if (!summary.NfpLitePromotionComplete)
            {
                summary.NfpLitePromotionProblem = "insieme pezzi incompleto, duplicato o non corrispondente";
                return;
            }
            if (summary.NfpLitePromotionOutsidePieces > 0)
            {
                summary.NfpLitePromotionProblem = $"{summary.NfpLitePromotionOutsidePieces} pezzi fuori area";
                return;
            }
            if (summary.NfpLitePromotionInvalidPairs > 0)
            {
                summary.NfpLitePromotionProblem = $"{summary.NfpLitePromotionInvalidPairs} coppie non valide";
                return;
            }
            if (!summary.NfpLitePromotionLengthConsistent)
            {
                summary.NfpLitePromotionProblem = $"envelope pilot/indipendente discordante oltre {lengthTolerance:0.###} mm";
                return;
            }
            if (!summary.NfpLitePromotionCandidateAdded)
            {
                summary.NfpLitePromotionProblem = "candidato valido ma non migliore della baseline Fast";
            }
        }

        /// <summary>
        /// Only entries that are validated and have finite lengths take part in the ranking. The
        /// fast-beam entry depends entirely on the flag set by the validation above.
        /// </summary>
        private static string BuildFastBeamSelectorComparison(
            FastNestingV3Pilot.Summary summary,
            bool coreComplete,
            bool coreHardValid,
            double coreLength,
            bool fallbackExecuted,
            bool fallbackComplete,
            bool fallbackHardValid,
            double fallbackLength)
        {
            var scores = new List<(string Name, double Length)>();
            if (summary.NfpLitePromotionCandidateAdded)
            {
                scores.Add(("fast-beam", summary.NfpLitePromotionIndependentLengthMm));
            }
            if (coreComplete && coreHardValid && double.IsFinite(coreLength))
            {
                scores.Add(("core-v2", coreLength));
            }
            if (fallbackExecuted && fallbackComplete && fallbackHardValid && double.IsFinite(fallbackLength))
            {
                scores.Add(("fallback", fallbackLength));
            }

            // Results sort by ascending length, and ties go by ordinal name. On equal lengths
            // "core-v2" comes before "fallback", which comes before "fast-beam".
            scores = scores
                .OrderBy(candidate => candidate.Length)
                .ThenBy(candidate => candidate.Name, StringComparer.Ordinal)
                .ToList();
            // FindIndex returns -1 when fast-beam was not added, so the rank becomes 0 and is
            // printed as "-".
            int rank = scores.FindIndex(candidate => candidate.Name == "fast-beam") + 1;
            // With no scored entry, the winner is shown as "-".
            string winner = scores.Count > 0 ? scores[0].Name : "-";
            string fastText = summary.NfpLitePromotionCandidateAdded
                ? $"{summary.NfpLitePromotionIndependentLengthMm.ToString("0.###", CultureInfo.InvariantCulture)} mm"
                : "non disponibile";
            // This repeats the condition used for ranking, so the text and the score list always
            // agree on which results are available.
            string coreText = coreComplete && coreHardValid && double.IsFinite(coreLength)
                ? $"{coreLength.ToString("0.###", CultureInfo.InvariantCulture)} mm"
                : "non disponibile";
            string fallbackText = fallbackExecuted && fallbackComplete && fallbackHardValid && double.IsFinite(fallbackLength)
                ? $"{fallbackLength.ToString("0.###", CultureInfo.InvariantCulture)} mm"
                : "non eseguito";

            // Lengths use invariant culture with "0.###", so 1234.5678 prints as "1234.568"
            // whatever the locale. The mode and the fast-applicato value are fixed text.
            return "PATCH 525 FAST NEST MICRO BEAM SELECTOR: mode=promotion-only, candidate-added=" +
                (summary.NfpLitePromotionCandidateAdded ? "si" : "no") + ", " +
                $"fast-beam={fastText}, core-best={coreText}, fallback={fallbackText}, " +
                $"selector-rank={(rank > 0 ? rank.ToString(CultureInfo.InvariantCulture) : "-")}/{scores.Count}, " +
                "migliore=" + winner + ", fast-applicato=no, motivo=validazione-regressione-ancora-richiesta.";
        }
    }
}
