/*
 * Tries a fast column-style nesting and returns a result only if the whole layout passes the
 * kernel's final check. It first measures each piece at each distinct rotation with the bounds
 * provider and picks one seed rotation per piece. BuildFastPhysical653Plans turns those seeds into
 * ordered plans, and up to four or six of them go through TryBuildFastPhysical653Plan under a
 * shared time budget. Each complete plan is checked again by ValidateFastPhysical653Final, and the
 * shortest valid used length is kept. The out summary records counts and timings for every return
 * path, with a trace of at most five plans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// PATCH 653 — Fast Physical Column First/Second Level Builder.
        ///
        /// Costruisce direttamente le pose fisiche per colonne, senza usare l'ordine del core,
        /// e verifica ogni piano con il kernel.
        ///
        /// Viene selezionato solo un piano completo che supera la validazione finale del kernel.
        /// </summary>
        private static bool TryRunFastPhysicalColumnBuilder653(
            IReadOnlyList<PreparedPolygon> variants,
            IReadOnlyList<IsoPiece> pieces,
            double areaWidth,
            double areaHeight,
            double budgetSeconds,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
            Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
            out NfpCoreV2ControlledPlacementSummary bestCandidate,
            out string summary)
        {
            // Both out values are set before any check, so every early return leaves a valid empty
            // candidate and an "attempted=no" summary.
            bestCandidate = new NfpCoreV2ControlledPlacementSummary
            {
                RequestedPieces = pieces.Count,
                StructuralOrderMode = "fast-physical-column-653-empty"
            };
            summary = "PATCH 653 FAST PHYSICAL COLUMN BUILDER: attempted=no.";

            // Both delegates are required: the bounds provider sizes every variant, and the
            // validator checks each pose and then the final layout.
            if (kernelValidator == null || boundsProvider == null)
            {
                summary = "PATCH 653 FAST PHYSICAL COLUMN BUILDER: attempted=no, reason=kernel-non-disponibile.";
                return false;
            }
            if (pieces.Count == 0 || variants.Count == 0 || areaHeight <= 1.0)
            {
                summary = "PATCH 653 FAST PHYSICAL COLUMN BUILDER: attempted=no, reason=input-vuoto.";
                return false;
            }

            var watch = Stopwatch.StartNew();
            // The total budget never drops below 2 seconds; for example, budgetSeconds 0.5 becomes
            // 2.0.
            double totalBudgetSeconds = Math.Max(2.0, budgetSeconds);
            var records = BuildFastPhysical653Variants(variants, pieces, areaHeight, boundsProvider);
            // Each piece's records are sorted by bounding-box area, then by the absolute
            // normalized rotation, so smaller boxes and angles nearer zero come first.
            var recordsByPiece = records
                .GroupBy(r => r.Piece)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => r.Width * r.Height).ThenBy(r => Math.Abs(NormalizeAngleForShadow(r.RotationDeg))).ToList());

            // A piece whose variants were all invalid, or taller than the area, has no entry here,
            // so no plan could place every piece and the builder stops.
            if (recordsByPiece.Count != pieces.Count)
            {
                summary = $"PATCH 653 FAST PHYSICAL COLUMN BUILDER: attempted=no, reason=records-incompleti {recordsByPiece.Count}/{pieces.Count}.";
                return false;
            }

            // One seed record per piece: least overhang above the area height first, then the
            // height closest to 55% of the area plus a small width penalty. With areaHeight 1000,
            // a 200x500 record scores 50+10=60 and a 400x600 record scores 50+20=70, so the first
            // wins.
            var plans = BuildFastPhysical653Plans(
                pieces.Where(p => recordsByPiece.ContainsKey(p))
                    .Select(p => recordsByPiece[p]
                        .OrderBy(r => Math.Max(0, r.Height - areaHeight))
                        .ThenBy(r => Math.Abs(areaHeight * 0.55 - r.Height) + r.Width * 0.05)
                        .First())
                    .ToList());
            if (plans.Count == 0)
            {
                summary = "PATCH 653 FAST PHYSICAL COLUMN BUILDER: attempted=no, reason=nessun-piano.";
                return false;
            }

            double best = double.PositiveInfinity;
            double bestHeight = 0.0;
            string bestMode = "-";
            List<ExperimentalKernelPlacement>? outPlacements = null;
            int plansTested = 0;
            int complete = 0;
            int validFinal = 0;
            int kernelChecks = 0;
            int kernelRejects = 0;
            int noFit = 0;
            int firstValidMs = 0;
            var trace = new List<string>();

            // At most 4 plans run for 120 or more pieces, otherwise at most 6, and never more than
            // were built.
            int plansToRun = Math.Min(plans.Count, pieces.Count >= 120 ? 4 : 6);
            for (int planIndex = 0; planIndex < plansToRun && watch.Elapsed.TotalSeconds < totalBudgetSeconds; planIndex++)
            {
                var plan = plans[planIndex];
                plansTested++;
                // The remaining time is split evenly over the plans still to run, capped by what
                // is left, with a 1.20 s floor. For example, 10 s with 6 plans gives min(10,
                // 1.667) = 1.667 s, while 0.5 s left is raised to 1.20 s; the shared stop check
                // below still ends the run at the total budget.
                double planBudget = Math.Max(1.20, Math.Min(Math.Max(0.20, totalBudgetSeconds - watch.Elapsed.TotalSeconds), totalBudgetSeconds / Math.Max(1, plansToRun - planIndex)));
                var planWatch = Stopwatch.StartNew();

                // The stop delegate ends this plan when either its own budget or the total budget
                // runs out, whichever comes first.
                bool ok = TryBuildFastPhysical653Plan(
                    plan,
                    recordsByPiece,
                    areaWidth,
                    areaHeight,
                    kernelValidator,
                    boundsProvider,
                    () => planWatch.Elapsed.TotalSeconds >= planBudget || watch.Elapsed.TotalSeconds >= totalBudgetSeconds,
                    out var placements,
                    out double usedLength,
                    out double usedHeight,
                    out int checks,
                    out int rejects,
                    out int noFitCount,
                    out string localSummary);

                // Kernel counters add up across all tested plans, including incomplete ones.
                kernelChecks += checks;
                kernelRejects += rejects;
                noFit += noFitCount;

                // Only a plan that placed every piece is checked again as a whole; partial layouts
                // are only traced.
                if (ok && placements.Count == pieces.Count)
                {
                    complete++;
                    bool validation = ValidateFastPhysical653Final(placements, kernelValidator, out string? validationProblem);
                    if (validation)
                    {
                        validFinal++;
                        if (firstValidMs <= 0)
                            firstValidMs = (int)Math.Round(watch.Elapsed.TotalMilliseconds);

                        // A later plan replaces the best only if it is shorter by more than 0.05
                        // mm, so near-ties keep the earlier plan.
                        if (usedLength + 0.05 < best)
                        {
                            best = usedLength;
                            bestHeight = usedHeight;
                            bestMode = plan.Name;
                            outPlacements = placements;
                        }

                        trace.Add($"{plan.Name}:complete=si,L={usedLength:0.#},H={usedHeight:0.#},tests={checks},rej={rejects},{localSummary}");
                    }
                    else
                    {
                        trace.Add($"{plan.Name}:complete=si,final=no,problem={validationProblem},L={usedLength:0.#},tests={checks},{localSummary}");
                    }
                }
                else
                {
                    // An incomplete plan may report a non-finite length, which is printed as a
                    // dash.
                    trace.Add($"{plan.Name}:complete=no,placed={placements.Count}/{pieces.Count},L={(double.IsFinite(usedLength) ? usedLength.ToString("0.#") : "-")},tests={checks},rej={rejects},nofit={noFitCount},{localSummary}");
                }
            }

            // A result is selected only if a fully placed, finally validated layout with a finite
            // length was stored.
            bool selected = outPlacements != null && outPlacements.Count == pieces.Count && double.IsFinite(best);
            if (selected)
            {
                // InvalidPairs is zero and TimedOut is false because only a layout that passed the
                // final validation reaches this point.
                bestCandidate = new NfpCoreV2ControlledPlacementSummary
                {
                    RequestedPieces = pieces.Count,
                    PlacedPieces = pieces.Count,
                    UsedLengthMm = best,
                    UsedHeightMm = bestHeight,
                    InvalidPairs = 0,
                    TimedOut = false,
                    Problem = null,
                    StructuralOrderMode = "fast-physical-column-653:" + bestMode,
                    BasePieceTrace = "PATCH657:" + bestMode,
                    KernelChecks = kernelChecks,
                    KernelRejects = kernelRejects,
                    CandidatesGenerated = kernelChecks + kernelRejects
                };
                foreach (var p in outPlacements!)
                    bestCandidate.Placements.Add(p);
            }

            // The summary compares the selected length with the 11000 mm and 13000 mm targets, and
            // the "next" hint depends on whether the 13000 mm target was reached.
            summary = "PATCH 653 FAST PHYSICAL COLUMN BUILDER: attempted=si, " +
                      "mode=direct-poses-not-core-order, " +
                      $"plans={plansTested}/{plans.Count}, selected={(selected ? "si" : "no")}, " +
                      $"best-plan={bestMode}, L={(selected ? best.ToString("0.###") + " mm" : "-")}, " +
                      $"target-11m={(selected && best <= 11000.0 ? "hit" : "miss")}, target-13m={(selected && best <= 13000.0 ? "hit" : "miss")}, " +
                      $"complete={complete}, hard-valid={validFinal}, first-complete-ms={(firstValidMs > 0 ? firstValidMs.ToString(CultureInfo.InvariantCulture) : "-")}, " +
                      $"kernel-tests={kernelChecks}, kernel-rejects={kernelRejects}, nofit={noFit}, " +
                      $"budget={totalBudgetSeconds:0.###}s, tempo={watch.Elapsed.TotalSeconds:0.###}s, " +
                      $"trace={(trace.Count > 0 ? string.Join(" | ", trace.Take(5)) : "-")}, " +
                      $"next={(selected && best <= 13000.0 ? "selector-if-shorter-hardvalid" : "needs-real-column-cavity-search-or-nfp-cache")}.";

            return selected;
        }

        /// <summary>
        /// Builds one measured record per piece and per distinct rotation from the valid prepared
        /// variants, skipping any rotation whose box cannot fit the area height.
        /// </summary>
        private static List<FastPhysical653Variant> BuildFastPhysical653Variants(
            IReadOnlyList<PreparedPolygon> variants,
            IReadOnlyList<IsoPiece> pieces,
            double areaHeight,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider)
        {
            // The set limits records to the requested pieces, even if the variants list holds
            // more.
            var allowedPieces = pieces.ToHashSet();
            var records = new List<FastPhysical653Variant>();

            foreach (var pieceGroup in variants.Where(v => v.IsValid && allowedPieces.Contains(v.Piece)).GroupBy(v => v.Piece))
            {
                // Angles are normalized and rounded to three decimals, so equivalent rotations
                // collapse into one group; from each group, the variant with the largest absolute
                // signed area is kept.
                var distinctRotations = pieceGroup
                    .GroupBy(v => Math.Round(NormalizeAngleForShadow(v.RotationDeg), 3))
                    .Select(g => g.OrderByDescending(v => Math.Abs(v.SignedArea)).First());

                foreach (var variant in distinctRotations)
                {
                    // The probe sits at offset zero, so the returned box gives the rotated size;
                    // its position is kept in RawBounds.
                    var probe = new ExperimentalKernelPlacement
                    {
                        Piece = variant.Piece,
                        RotationDeg = variant.RotationDeg,
                        OffsetX = 0.0,
                        OffsetY = 0.0
                    };
                    Rect bounds = boundsProvider(probe);
                    // A rotation is skipped if its box is empty, has zero size, or is taller than
                    // the area height plus a 0.25 tolerance.
                    if (bounds.IsEmpty || bounds.Width <= 0.0 || bounds.Height <= 0.0 || bounds.Height > areaHeight + 0.25)
                        continue;

                    // Width and height are floored at 1. Area is the larger of the polygon area
                    // and 55% of the box area, for example max(1500, 2200) = 2200 for a 100x40
                    // box.
                    records.Add(new FastPhysical653Variant
                    {
                        Piece = variant.Piece,
                        Name = variant.Piece.Name ?? string.Empty,
                        RotationDeg = variant.RotationDeg,
                        RawBounds = bounds,
                        Width = Math.Max(1.0, bounds.Width),
                        Height = Math.Max(1.0, bounds.Height),
                        Area = Math.Max(Math.Abs(variant.SignedArea), Math.Max(1.0, bounds.Width * bounds.Height * 0.55))
                    });
                }
            }

            return records;
        }
    }
}
