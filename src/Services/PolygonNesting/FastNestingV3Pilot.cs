/*
 * Runs a time-boxed portfolio search over polygon pieces, first grouping the prepared variants. It
 * then repeatedly asks BuildOrderPlan for a piece order and a placement policy, and decodes each
 * plan with Decode into a complete approximate layout. Layouts are deduplicated by signature and
 * tallied per policy in Summary.PolicyResults. Length-policy layouts also feed a small elite
 * archive, which later plans draw on through the generation counter. After the loop, a bounded
 * queue of short, distinct candidates is re-checked with HardValidate, the best passing layout is
 * copied into the summary, and a beam stage finally runs on the same groups.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// Pilot V3: prova il solver guidato/live come generatore/guida del percorso bottom-left.
/// Non sostituisce il contratto del progetto: produce e valida in background un'alternativa completa.
/// </summary>
internal static partial class FastNestingV3Pilot
{
    private const double CoordinateQuantumMm = 1.0 / 10.0;
    /// <summary>
    /// Tolerance used to reject a near-zero area height and to detect that the first-complete time
    /// has not been recorded yet.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>
    /// Always returns a Summary: invalid input returns early with only Problem and SafetyGapMm set,
    /// while a normal run fills counters, best lengths and the best hard-valid placements.
    /// </summary>
    public static Summary Run(
        IReadOnlyList<PreparedPolygon> variants,
        double areaHeight,
        double requestedGapMm,
        int maximumSolutions,
        int maximumHardValidations,
        double maximumSeconds,
        int randomSeed,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<bool>? externalStop = null,
        Action<string>? bestUpdate = null)
    {
        // The gap is floored at 0.2 mm, so a request of 0.1 becomes 0.2 and a request of 0.5 stays
        // 0.5.
        Summary summary = new()
        {
            SafetyGapMm = Math.Max(0.2, requestedGapMm)
        };

        // Checked at run time because the parameter is non-nullable only by annotation, and every
        // later stage needs bounds.
        if (boundsProvider is null)
        {
            summary.Problem = "bounds provider non disponibile";
            return summary;
        }

        if (areaHeight <= Epsilon)
        {
            summary.Problem = "altezza materasso non valida";
            return summary;
        }

        // Caps the inputs: 0 solutions becomes 1 and 1000 becomes 256. Hard validations go to
        // 0..16, so a negative value disables hard validation entirely. The time budget is at
        // least 0.05 s.
        maximumSolutions = Math.Clamp(maximumSolutions, 1, 256);
        maximumHardValidations = Math.Clamp(maximumHardValidations, 0, 16);
        maximumSeconds = Math.Max(0.05, maximumSeconds);

        // RequestedPieces counts groups, while RotationVariants totals the variants held inside
        // all groups.
        List<PieceGroup> groups = BuildGroups(variants, boundsProvider, areaHeight);
        summary.RequestedPieces = groups.Count;
        summary.RotationVariants = groups.Sum(static group => group.Variants.Count);

        // Exceptions thrown by the progress callback are swallowed, so a failing listener cannot
        // abort the search.
        void NotifyBestUpdate(string message)
        {
            if (bestUpdate is null)
            {
                return;
            }

            try
            {
                bestUpdate(message);
            }
            catch
            {
            }
        }

        if (groups.Count == 0)
        {
            summary.Problem = "nessuna variante valida";
            return summary;
        }

        // One stopwatch drives both the overall budget and each attempt's deadline handed to
        // Decode.
        Stopwatch stopwatch = Stopwatch.StartNew();
        List<CandidateSolution> solutions = new();
        HashSet<string> signatures = new(StringComparer.Ordinal);
        // eliteGeneration advances only when a Length-policy solution beats eliteBestLength by
        // more than 0.001 mm. BuildOrderPlan receives it together with the archive.
        List<EliteGenome> eliteArchive = new();
        double eliteBestLength = double.PositiveInfinity;
        int eliteGeneration = 0;
        int policyCursor = 0;
        // Per-attempt budget clamped to 0.18..0.45 s. For example, 3 s / 8 = 0.375 stays as is, 10
        // s / 8 = 1.25 becomes 0.45, and 1 s / 16 = 0.0625 becomes 0.18.
        double perAttemptSeconds = Math.Clamp(maximumSeconds / Math.Max(1, maximumSolutions), 0.18, 0.45);

        // The loop ends once enough unique solutions are collected or the budget is spent.
        // Duplicates and failed decodes do not count toward the target.
        while (solutions.Count < maximumSolutions && stopwatch.Elapsed.TotalSeconds < maximumSeconds)
        {
            // An external stop is reported as a timeout.
            if (externalStop?.Invoke() == true)
            {
                summary.TimedOut = true;
                break;
            }

            OrderPlan plan = BuildOrderPlan(
                groups,
                policyCursor,
                randomSeed,
                eliteArchive,
                eliteGeneration);
            // The cursor advances on every attempt, including ones that later fail, so consecutive
            // plans differ.
            policyCursor++;
            summary.OrdersAttempted++;

            if (plan.IsAdaptiveElite)
            {
                summary.EliteNeighborhoodOrders++;
                // An unrecognised adaptive kind still counts as a neighbourhood order but in no
                // per-kind counter.
                switch (plan.AdaptiveKind)
                {
                    case "LOCAL":
                        summary.EliteLocalOrders++;
                        break;
                    case "CROSS":
                        summary.EliteCrossoverOrders++;
                        break;
                    case "ROT":
                        summary.EliteRotationOrders++;
                        break;
                    case "BRANCH":
                        summary.EliteBranchOrders++;
                        break;
                    case "PAIR":
                        summary.ElitePairBranchOrders++;
                        break;
                }
            }

            string seedName = plan.SeedName;
            List<PieceGroup> order = plan.Order;
            PlacementPolicy policy = plan.Policy;
            PolicyStats policyStats = GetPolicyStats(summary, policy);
            policyStats.OrdersAttempted++;

            if (plan.IsAdaptiveElite)
            {
                summary.CompletePortfolioRunsStarted++;
                // A source of "-" or blank is treated as no elite source and is not added to the
                // visited set.
                if (!string.IsNullOrWhiteSpace(plan.EliteSourceSeed) && plan.EliteSourceSeed != "-")
                {
                    summary.CompletePortfolioVisitedSources.Add(plan.EliteSourceSeed);
                    summary.CompletePortfolioEliteSourcesVisited = summary.CompletePortfolioVisitedSources.Count;
                }
            }

            // Scales the attempt budget by policy. With perAttemptSeconds 0.4, Bottom gets 0.18 s,
            // Contact and Interlock get 0.22 s, and an adaptive non-PAIR Length plan gets 0.312 s.
            double policyBudgetWeight = policy switch
            {
                PlacementPolicy.Length => plan.AdaptiveKind == "PAIR"
                    ? 1.00
                    : (plan.IsAdaptiveElite ? 0.78 : 1.00),
                PlacementPolicy.Contact => 0.55,
                PlacementPolicy.Interlock => 0.55,
                PlacementPolicy.Bottom => 0.45,
                _ => 1.0
            };
            // The deadline never extends past the total budget, even when the attempt starts near
            // its end.
            double deadline = Math.Min(
                maximumSeconds,
                stopwatch.Elapsed.TotalSeconds + (perAttemptSeconds * policyBudgetWeight));
            CandidateSolution? solution = Decode(
                order,
                seedName,
                areaHeight,
                summary.SafetyGapMm,
                summary,
                policy,
                stopwatch,
                maximumSeconds,
                deadline,
                kernelValidator,
                plan.PreferredRotations,
                plan.ForcedAlternativePieceIndex,
                plan.ForcedAlternativeRank,
                plan.SecondForcedAlternativePieceIndex,
                plan.SecondForcedAlternativeRank,
                externalStop);

            // A null result means no complete layout was reached. The attempt stays counted in
            // OrdersAttempted.
            if (solution is null)
            {
                continue;
            }

            // Counted before deduplication, so CompleteSolutions can exceed UniqueSolutions.
            summary.CompleteSolutions++;
            policyStats.CompleteSolutions++;

            if (plan.IsAdaptiveElite)
            {
                summary.CompletePortfolioRunsCompleted++;
                // The trace keeps at most 16 entries, and the joined string is rebuilt after each
                // addition.
                if (summary.CompletePortfolioTraceEntries.Count < 16)
                {
                    summary.CompletePortfolioTraceEntries.Add(
                        $"{plan.AdaptiveKind}:E{plan.EliteSourceIndex + 1}:{solution.LengthMm:0.###}@{solution.SeedName}");
                    summary.CompletePortfolioSourceTrace = string.Join(
                        " | ",
                        summary.CompletePortfolioTraceEntries);
                }
            }

            // A repeated signature is dropped here, before any best-length or elite update.
            if (!signatures.Add(solution.Signature))
            {
                continue;
            }

            summary.UniqueSolutions++;
            policyStats.UniqueSolutions++;
            solutions.Add(solution);

            // Stays at zero until the first unique complete solution, then records its elapsed
            // time once.
            if (summary.FirstCompleteMilliseconds <= Epsilon)
            {
                summary.FirstCompleteMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }

            // A best length is replaced only when beaten by more than 0.001 mm, so ties and tiny
            // gains neither change the seed nor trigger a notification.
            if (solution.LengthMm < summary.BestApproximateLengthMm - 0.001)
            {
                summary.BestApproximateLengthMm = solution.LengthMm;
                summary.BestApproximateSeed = solution.SeedName;
                summary.CompletePortfolioApproxBestUpdates++;
                NotifyBestUpdate(
                    $"PATCH 535 COMPLETE PORTFOLIO BEST: stage=approx, " +
                    $"update={summary.CompletePortfolioApproxBestUpdates}, " +
                    $"complete={summary.CompleteSolutions}, unique={summary.UniqueSolutions}, " +
                    $"L={solution.LengthMm:0.###} mm, seed={solution.SeedName}, " +
                    $"elapsed={stopwatch.Elapsed.TotalMilliseconds:0.###}ms.");
            }

            if (solution.LengthMm < policyStats.BestApproximateLengthMm - 0.001)
            {
                policyStats.BestApproximateLengthMm = solution.LengthMm;
                policyStats.BestApproximateSeed = solution.SeedName;
            }

            if (policy == PlacementPolicy.Length)
            {
                // The improvement test is taken before UpdateEliteArchive runs, so it compares
                // against the previous elite best.
                bool eliteUpdated = solution.LengthMm < eliteBestLength - 0.001;
                UpdateEliteArchive(eliteArchive, order, solution, 4);
                summary.EliteArchiveCount = eliteArchive.Count;
                if (eliteUpdated)
                {
                    eliteBestLength = solution.LengthMm;
                    eliteGeneration++;
                    summary.EliteUpdates++;
                    summary.EliteLengthMm = eliteBestLength;
                    summary.EliteSeedName = solution.SeedName;
                }
            }
        }

        // Running out of time before reaching the solution target marks the run as timed out.
        if (solutions.Count < maximumSolutions &&
            stopwatch.Elapsed.TotalSeconds >= maximumSeconds)
        {
            summary.TimedOut = true;
        }

        // Candidates are checked in queue order, and the external stop is polled between
        // validations.
        foreach (CandidateSolution candidate in BuildHardValidationQueue(solutions, maximumHardValidations))
        {
            if (externalStop?.Invoke() == true)
            {
                summary.TimedOut = true;
                break;
            }

            PolicyStats policyStats = GetPolicyStats(summary, candidate.Policy);
            summary.HardValidationAttempts++;
            policyStats.HardValidationAttempts++;
            // A rejected candidate counts only as an attempt, for both the summary and its policy.
            if (!HardValidate(candidate, areaHeight, boundsProvider, kernelValidator))
            {
                continue;
            }

            summary.HardValidSolutions++;
            policyStats.HardValidSolutions++;
            if (candidate.LengthMm < policyStats.BestHardValidLengthMm - 0.001)
            {
                policyStats.BestHardValidLengthMm = candidate.LengthMm;
                policyStats.BestHardValidSeed = candidate.SeedName;
            }

            if (candidate.LengthMm < summary.BestHardValidLengthMm - 0.001)
            {
                summary.BestHardValidLengthMm = candidate.LengthMm;
                summary.BestHardValidSeed = candidate.SeedName;
                summary.CompletePortfolioHardBestUpdates++;
                NotifyBestUpdate(
                    $"PATCH 535 COMPLETE PORTFOLIO BEST: stage=hard, " +
                    $"update={summary.CompletePortfolioHardBestUpdates}, " +
                    $"hard-valid={summary.HardValidSolutions}, " +
                    $"L={candidate.LengthMm:0.###} mm, seed={candidate.SeedName}, " +
                    $"elapsed={stopwatch.Elapsed.TotalMilliseconds:0.###}ms.");
                // The stored placements are replaced wholesale with ClonePlacement results at zero
                // offset whenever a new hard-valid best appears.
                summary.BestHardValidPlacements.Clear();
                foreach (ExperimentalKernelPlacement placement in candidate.Placements)
                {
                    summary.BestHardValidPlacements.Add(ClonePlacement(placement, 0.0, 0.0));
                }
            }
        }

        stopwatch.Stop();
        summary.ElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;

        // The generic message is set only when no earlier Problem was recorded.
        if (solutions.Count == 0 && string.IsNullOrWhiteSpace(summary.Problem))
        {
            summary.Problem = "nessuna soluzione completa prodotta";
        }

        summary.NfpLiteBeamProblem = "skipped=PATCH536; baseline 528A presa dal portfolio 535 hard-valid";
        // All beam lengths start from the best hard-valid length, so they hold that value unless
        // the beam stage sets them.
        summary.NfpLiteBeamLengthBaselineMm = summary.BestHardValidLengthMm;
        summary.NfpLiteBeamLengthBackboneMm = summary.BestHardValidLengthMm;
        summary.NfpLiteBeamLengthAfterMm = summary.BestHardValidLengthMm;
        RunNfpLiteAdaptivePieceRotationBeam(
            groups,
            summary,
            areaHeight,
            summary.SafetyGapMm,
            boundsProvider,
            kernelValidator,
            12_000.0,
            2,
            6,
            3,
            4,
            1600,
            2,
            externalStop);

        return summary;
    }

    /// <summary>
    /// Creates the entry on first use, keyed by the upper-case policy name (Length becomes
    /// "LENGTH"). BuildPolicySummary looks entries up with the same key format.
    /// </summary>
    private static PolicyStats GetPolicyStats(Summary summary, PlacementPolicy policy)
    {
        string key = policy.ToString().ToUpperInvariant();
        if (!summary.PolicyResults.TryGetValue(key, out PolicyStats? stats))
        {
            stats = new PolicyStats();
            summary.PolicyResults.Add(key, stats);
        }

        return stats;
    }

    /// <summary>
    /// Fills up to the cap in a fixed priority. First the shortest Length-policy solution, then the
    /// shortest overall, then the shortest of each other policy, then any remaining by length. Ties
    /// are broken by SecondaryScore. A cap of 0 yields an empty queue.
    /// </summary>
    private static List<CandidateSolution> BuildHardValidationQueue(
        IReadOnlyList<CandidateSolution> solutions,
        int maximumHardValidations)
    {
        maximumHardValidations = Math.Max(0, maximumHardValidations);
        List<CandidateSolution> result = new(maximumHardValidations);
        HashSet<string> signatures = new(StringComparer.Ordinal);

        void Add(CandidateSolution? candidate)
        {
            // Null picks, a full queue and repeated signatures are all ignored, so later priority
            // steps cannot duplicate earlier ones.
            if (candidate is null ||
                result.Count >= maximumHardValidations ||
                !signatures.Add(candidate.Signature))
            {
                return;
            }

            result.Add(candidate);
        }

        // Una scelta per ogni politica evita che una stessa policy monopolizzi
        // l'unica validazione hard. Poi si riempiono i posti residui col best complessivo.
        Add(solutions
            .Where(static solution => solution.Policy == PlacementPolicy.Length)
            .OrderBy(static solution => solution.LengthMm)
            .ThenBy(static solution => solution.SecondaryScore)
            .FirstOrDefault());
        // When the overall best is the same Length solution, the signature check skips it and the
        // slot stays free for the next step.
        Add(solutions
            .OrderBy(static solution => solution.LengthMm)
            .ThenBy(static solution => solution.SecondaryScore)
            .FirstOrDefault());

        // Non-Length policies each offer only their own best, ordered by length. For example, with
        // a cap of 3, a Contact best at 990 and an Interlock best at 1010, both follow the first
        // two picks until the cap is reached.
        foreach (CandidateSolution candidate in solutions
            .Where(static solution => solution.Policy != PlacementPolicy.Length)
            .GroupBy(static solution => solution.Policy)
            .Select(static group => group
                .OrderBy(static solution => solution.LengthMm)
                .ThenBy(static solution => solution.SecondaryScore)
                .First())
            .OrderBy(static solution => solution.LengthMm)
            .ThenBy(static solution => solution.SecondaryScore))
        {
            Add(candidate);
        }

        foreach (CandidateSolution candidate in solutions
            .OrderBy(static solution => solution.LengthMm)
            .ThenBy(static solution => solution.SecondaryScore))
        {
            Add(candidate);
            // Stops once full, since Add would ignore the rest anyway.
            if (result.Count >= maximumHardValidations)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Formats one policy's counters as a single line. A missing key yields a zero line, infinite
    /// best lengths print as "-", and lengths use the invariant culture so the decimal point is
    /// always '.'.
    /// </summary>
    private static string BuildPolicySummary(Summary summary, string key)
    {
        if (!summary.PolicyResults.TryGetValue(key, out PolicyStats? stats))
        {
            return key + ":orders=0,complete=0,approx=-,hard=-";
        }

        string approx = double.IsFinite(stats.BestApproximateLengthMm)
            ? stats.BestApproximateLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "@" + stats.BestApproximateSeed
            : "-";
        string hard = double.IsFinite(stats.BestHardValidLengthMm)
            ? stats.BestHardValidLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "@" + stats.BestHardValidSeed
            : "-";
        return $"{key}:orders={stats.OrdersAttempted},complete={stats.CompleteSolutions}," +
               $"unique={stats.UniqueSolutions},approx={approx},hard={hard}," +
               $"hard-test={stats.HardValidationAttempts},hard-valid={stats.HardValidSolutions}";
    }
}
