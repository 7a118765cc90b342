/*
 * Checks kernel placements one after another and builds a candidate layout by replaying the
 * current layout in vertical blocks. Each validator passes a placement to the kernel validator
 * together with the list already accepted, so the result depends on the order of the placements.
 * The timeboxed variants also stop early on a shared Stopwatch. The recipe builder turns
 * zero-rotation reference records into block edges and anchored slots, and tries up to five plans
 * under one total time budget. It keeps the shortest complete plan that passes a fresh final
 * validation, and reports counters and per-plan diagnostics in a single summary string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using Microsoft.VisualBasic;
using PriveVia.Services.PolygonNesting;
using Debug = System.Diagnostics.Debug;
using PriveVia.Models;
namespace PriveVia.Services

{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    
    {
        // PATCH 771: dark-gate corrigendum.
        // Il preview validator 770 era troppo conservativo su una falsa uscita
        // OUTSIDE dal rettangolo dinamico nei layout esterni NFP-core-v2.  I
        // continuity-gate del kernel locale non decidono l'accettazione finale:
        // per la preview deve vincere il validator geometrico.  Il falso positivo
        // viene ammesso solo se il bounding box transita completamente all'interno
        // dell'area/strip; qualunque vero overlap, uscita fuori area o tempo scaduto
        // resta bloccante.
        private static bool TryValidateExternalPreviewIgnoringDynamicOutside771(
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            double envelopeMinX,
            double envelopeMinY,
            double envelopeWidthMm,
            double envelopeHeightMm,
            Stopwatch watch,
            int timeboxMs,
            out string problem,
            out bool timedOut,
            out string trace)
        {
            // All out values get defaults first, so every early return leaves them defined;
            // callers also get a trace on success.
            problem = "-";
            timedOut = false;
            trace = "-";
            // Missing inputs fail without setting timedOut, so callers can tell them apart from an
            // expired timebox.
            if (placements == null || kernelValidator == null || boundsProvider == null)
            {
                problem = "PATCH771 input-non-disponibile";
                trace = problem;
                return false;
            }

            // Each placement is checked only against this growing list. A placement accepted as a
            // false positive is added too, so later pieces are checked against it.
            var validated = new List<ExperimentalKernelPlacement>();
            int ignoredFalseDynamicOutside = 0;
            var traces = new List<string>();
            // Negative sizes clamp to zero, so the envelope shrinks to its min corner; for example
            // minX 100 with width -5 gives a right edge of 100.
            double envMaxRight = envelopeMinX + Math.Max(0.0, envelopeWidthMm);
            double envMaxBottom = envelopeMinY + Math.Max(0.0, envelopeHeightMm);
            foreach (var placement in placements)
            {
                // The time check runs before each kernel call, so on expiry the message names the
                // piece that was about to be checked and how many passed, such as placed=12/40.
                if (IsDeepNestPreviewTimeboxExpired660G(watch, timeboxMs))
                {
                    timedOut = true;
                    string name = placement?.Piece?.Name ?? "?";
                    problem = $"preview-timebox-during-boundary-tolerant-validation-771 piece={name}, placed={validated.Count}/{placements.Count}, elapsed={watch?.ElapsedMilliseconds ?? 0}ms, limit={timeboxMs}ms";
                    trace = problem;
                    return false;
                }

                var rejection = kernelValidator(placement, validated);
                if (!rejection.IsInvalid)
                {
                    validated.Add(placement);
                    continue;
                }

                // Only a rejection that the helper classes as a dynamic-area outside false
                // positive, judged with a fixed 2 mm tolerance, is let through; any other
                // rejection ends validation at once.
                if (IsExternalPreviewDynamicOutsideFalsePositive771(
                        placement,
                        rejection,
                        boundsProvider,
                        stripHeightMm,
                        envelopeMinX,
                        envelopeMinY,
                        envMaxRight,
                        envMaxBottom,
                        toleranceMm: 2.0,
                        out Rect falseReject))
                {
                    ignoredFalseDynamicOutside++;
                    // Only the first five samples are stored to bound the trace length, while the
                    // counter keeps counting every tolerated placement.
                    if (traces.Count < 5)
                    {
                        string name = placement?.Piece?.Name ?? "?";
                        traces.Add($"{name}:bounds=({falseReject.Left:0.###},{falseReject.Top:0.###})-({falseReject.Right:0.###},{falseReject.Bottom:0.###})");
                    }
                    validated.Add(placement);
                    continue;
                }

                // On a real rejection the trace reports how many false positives were tolerated
                // before it, with samples joined by "~".
                problem = $"{rejection.Kind}:{rejection.Pair}:{rejection.Reason}";
                trace = ignoredFalseDynamicOutside > 0
                    ? $"ignored-dynamic-outside={ignoredFalseDynamicOutside},then={SanitizeDiagnosticText658(problem)},samples={string.Join("~", traces)}"
                    : "no-boundary-false-positive:" + SanitizeDiagnosticText658(problem);
                return false;
            }

            // Success trace: either the tolerated count with samples, or a marker that nothing was
            // tolerated.
            trace = ignoredFalseDynamicOutside > 0
                ? $"ignored-dynamic-outside={ignoredFalseDynamicOutside},samples={string.Join("~", traces)}"
                : "no-dynamic-outside";
            return true;
        }

        /// <summary>
        /// Returns true only for an invalid result of kind "outside" whose reason contains "fuori
        /// area dinamica", and whose bounds fit the envelope and the strip, each widened by the
        /// tolerance. For example, with tolerance 2 and an envelope spanning x 0..1000, bounds from
        /// -1.5 to 1001 pass the X test. The strip test limits top, left and bottom but not right.
        /// </summary>
        private static bool IsExternalPreviewDynamicOutsideFalsePositive771(
            ExperimentalKernelPlacement placement,
            ExperimentalKernelValidationResult validation,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            double envelopeMinX,
            double envelopeMinY,
            double envelopeMaxRight,
            double envelopeMaxBottom,
            double toleranceMm,
            out Rect bounds)
        {
            // Starts empty so that every early false return hands back an empty rect.
            bounds = Rect.Empty;
            if (placement == null || validation == null || !validation.IsInvalid || boundsProvider == null)
                return false;
            if (!string.Equals(validation.Kind, "outside", StringComparison.OrdinalIgnoreCase))
                return false;
            string reason = validation.Reason ?? string.Empty;
            if (reason.IndexOf("fuori area dinamica", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            // Bounds are fetched only after the cheap kind and reason tests have passed.
            bounds = boundsProvider(placement);
            if (bounds.IsEmpty)
                return false;

            bool inDynamicX = bounds.Left >= envelopeMinX - toleranceMm && bounds.Right <= envelopeMaxRight + toleranceMm;
            bool inDynamicY = bounds.Top >= envelopeMinY - toleranceMm && bounds.Bottom <= envelopeMaxBottom + toleranceMm;
            // The strip test uses the strip origin and stripHeightMm rather than the envelope, so
            // a piece must satisfy both frames.
            bool inStrip = bounds.Top >= -toleranceMm && bounds.Left >= -toleranceMm && bounds.Bottom <= stripHeightMm + toleranceMm;
            return inDynamicX && inDynamicY && inStrip;
        }
        /// <summary>
        /// Untimed ordered check: stops at the first rejection and formats it as kind:pair:reason;
        /// an empty list counts as valid.
        /// </summary>
        private static bool ValidateFastPhysical653Final(
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            out string problem)
        {
            problem = "-";
            var validated = new List<ExperimentalKernelPlacement>();
            foreach (var placement in placements)
            {
                var rejection = kernelValidator(placement, validated);
                if (rejection.IsInvalid)
                {
                    problem = $"{rejection.Kind}:{rejection.Pair}:{rejection.Reason}";
                    return false;
                }
                validated.Add(placement);
            }
            return true;
        }
        /// <summary>
        /// A null watch or a timebox of zero or less disables the limit. The comparison is
        /// inclusive, so with a limit of 1500 ms an elapsed time of 1500 ms already counts as
        /// expired.
        /// </summary>
        private static bool IsDeepNestPreviewTimeboxExpired660G(Stopwatch watch, int timeboxMs)
        {
            // PATCH 660-G: il timebox della finestra di preview deve fermare solo l'attesa/la decisione UI.
            return watch != null && timeboxMs > 0 && watch.ElapsedMilliseconds >= timeboxMs;
        }

        /// <summary>
        /// Same ordered check as the untimed version, but the timebox is tested before each kernel
        /// call and sets timedOut on expiry.
        /// </summary>
        private static bool ValidateFastPhysical653FinalTimeboxed660G(
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Stopwatch watch,
            int timeboxMs,
            out string problem,
            out bool timedOut)
        {
            problem = "-";
            timedOut = false;
            var validated = new List<ExperimentalKernelPlacement>();
            foreach (var placement in placements)
            {
                if (IsDeepNestPreviewTimeboxExpired660G(watch, timeboxMs))
                {
                    timedOut = true;
                    string name = placement.Piece?.Name ?? "?";
                    problem = $"preview-timebox-during-hard-validation piece={name}, placed={validated.Count}/{placements.Count}, elapsed={watch?.ElapsedMilliseconds ?? 0}ms, limit={timeboxMs}ms";
                    return false;
                }

                var rejection = kernelValidator(placement, validated);
                if (rejection.IsInvalid)
                {
                    problem = $"{rejection.Kind}:{rejection.Pair}:{rejection.Reason}";
                    return false;
                }
                validated.Add(placement);
            }
            return true;
        }
        /// <summary>
        /// Replays the current layout as block plans and returns true only when some plan places
        /// every piece and passes a fresh full validation. bestCandidate then holds the shortest
        /// such plan; summary always describes the run.
        /// </summary>
        private static bool TryRunReferenceBlockRecipeBuilder656(
            IReadOnlyList<PreparedPolygon> variants,
            IReadOnlyList<IsoPiece> pieces,
            double areaWidth,
            double areaHeight,
            double budgetSeconds,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            out NfpCoreV2ControlledPlacementSummary bestCandidate,
            out string summary)
        {
            // The out values are filled with an empty candidate and a not-attempted summary, so
            // every early return still yields usable results.
            bestCandidate = new NfpCoreV2ControlledPlacementSummary { RequestedPieces = pieces.Count, StructuralOrderMode = "reference-relaxed-replay-657-empty" };
            summary = "PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=no.";
            if (kernelValidator == null || boundsProvider == null) { summary = "PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=no, reason=kernel-non-disponibile."; return false; }
            // An area height of 1 mm or less is treated as empty input.
            if (pieces.Count == 0 || variants.Count == 0 || areaHeight <= 1.0) { summary = "PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=no, reason=input-vuoto."; return false; }
            var watch = Stopwatch.StartNew();
            // The total budget is at least 3 s; a request of 1.5 s becomes 3 s.
            double totalBudgetSeconds = Math.Max(3.0, budgetSeconds);

            // PATCH 657: riusa il riferimento sul layout attuale, zero rotazioni.
            var refRecords = BuildCurrentLayoutZeroRotationReferenceRecords(pieces, variants);
            // There must be one reference record per piece, or the replay is not attempted.
            if (refRecords.Count != pieces.Count) { summary = $"PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=no, reason=reference-records-incompleti {refRecords.Count}/{pieces.Count}."; return false; }
            // Each piece's variants are ordered by how far their height overshoots the area (0
            // when they fit), then by absolute normalized rotation, then by width. Fitting,
            // least-rotated, narrow variants are tried first.
            var variantsByPiece = BuildFastPhysical653Variants(variants, pieces, areaHeight, boundsProvider)
                .GroupBy(r => r.Piece)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => Math.Max(0, r.Height - areaHeight)).ThenBy(r => Math.Abs(NormalizeAngleForShadow(r.RotationDeg))).ThenBy(r => r.Width).ToList());
            if (variantsByPiece.Count != pieces.Count) { summary = $"PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=no, reason=variant-records-incompleti {variantsByPiece.Count}/{pieces.Count}."; return false; }

            // Plans are derived only from the reference records and the area height.
            var plans = BuildReferenceRecipe656Plans(refRecords, areaHeight);
            if (plans.Count == 0) { summary = "PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=no, reason=nessun-piano."; return false; }

            double best = double.PositiveInfinity; double bestH = 0.0; string bestPlan = "-";
            List<ExperimentalKernelPlacement> bestPlacements = null;
            int attempted = 0, complete = 0, hardValid = 0, firstHardMs = 0;
            int kernelChecks = 0, kernelRejects = 0, generated = 0, fallback = 0, bestPartial = 0;
            double bestPartialLengthMm = 0.0;
            var diag = new List<string>();
            // Plans are capped at 4 when there are 140 or more pieces, otherwise at 6. At most
            // five plans are built, so below 140 pieces all of them can run.
            int testedPlans = Math.Min(plans.Count, pieces.Count >= 140 ? 4 : 6);
            for (int pi = 0; pi < testedPlans; pi++)
            {
                // Once the total budget is used up, no further plan starts.
                if (watch.Elapsed.TotalSeconds >= totalBudgetSeconds) break;
                var plan = plans[pi]; attempted++;
                // The plan budget is the remaining time (at least 0.2 s), capped by the total
                // split over the untried plans, then floored at 2 s. Example with a total of 12 s
                // and 5 plans: the first gets min(12, 2.4) = 2.4 s. The last, at 11 s elapsed,
                // gets max(2, 1) = 2 s, but the stop delegate also checks the total.
                double planBudget = Math.Max(2.0, Math.Min(Math.Max(0.20, totalBudgetSeconds - watch.Elapsed.TotalSeconds), totalBudgetSeconds / Math.Max(1, testedPlans - pi)));
                var planWatch = Stopwatch.StartNew();
                bool ok = TryBuildReferenceRecipe656Plan(plan, variantsByPiece, areaHeight, kernelValidator, boundsProvider, () => planWatch.Elapsed.TotalSeconds >= planBudget || watch.Elapsed.TotalSeconds >= totalBudgetSeconds, out var placements, out double lengthMm, out double heightMm, out int tests, out int rejects, out int gen, out int fb, out string trace);
                // Counters add up over every tried plan, including failed ones.
                kernelChecks += tests; kernelRejects += rejects; generated += gen; fallback += fb;
                // Best partial prefers more placed pieces; on a tie it prefers a shorter finite
                // length, and a stored length of 0 means none is set yet.
                if (placements.Count > bestPartial || (placements.Count == bestPartial && double.IsFinite(lengthMm) && (bestPartialLengthMm <= 0.0 || lengthMm < bestPartialLengthMm))) { bestPartial = placements.Count; bestPartialLengthMm = lengthMm; }
                // Success from the plan builder is not enough: the full list is validated again
                // from scratch before it can be chosen.
                if (ok && placements.Count == pieces.Count)
                {
                    complete++;
                    if (ValidateFastPhysical653Final(placements, kernelValidator, out string finalProblem))
                    {
                        hardValid++;
                        // Records the total elapsed time of the first plan that passes hard
                        // validation.
                        if (firstHardMs <= 0) firstHardMs = (int)Math.Round(watch.Elapsed.TotalMilliseconds);
                        // A new best must be more than 0.05 mm shorter, so near-ties keep the
                        // earlier plan.
                        if (lengthMm + 0.05 < best) { best = lengthMm; bestH = heightMm; bestPlan = plan.Name; bestPlacements = placements; }
                        diag.Add($"{plan.Name}:complete=si,L={lengthMm:0.#},H={heightMm:0.#},tests={tests},rej={rejects},fallback={fb},{trace}");
                    }
                    else diag.Add($"{plan.Name}:complete=si,final=no,problem={finalProblem},L={lengthMm:0.#},tests={tests},{trace}");
                }
                else diag.Add($"{plan.Name}:complete=no,placed={placements.Count}/{pieces.Count},L={(double.IsFinite(lengthMm)?lengthMm.ToString("0.#"):"-")},tests={tests},rej={rejects},fallback={fb},{trace}");
            }
            // Selection needs a stored, complete, finite-length best.
            bool ok656 = bestPlacements != null && bestPlacements.Count == pieces.Count && double.IsFinite(best);
            if (ok656)
            {
                // The chosen candidate reports zero invalid pairs, and its kernel counters cover
                // all tried plans, not only the chosen one.
                bestCandidate = new NfpCoreV2ControlledPlacementSummary { RequestedPieces=pieces.Count, PlacedPieces=pieces.Count, UsedLengthMm=best, UsedHeightMm=bestH, InvalidPairs=0, TimedOut=false, Problem=null, StructuralOrderMode="reference-relaxed-replay-657:" + bestPlan, BasePieceTrace=bestPlan, KernelChecks=kernelChecks, KernelRejects=kernelRejects, CandidatesGenerated=generated };
                foreach (var p in bestPlacements) bestCandidate.Placements.Add(p);
            }
            // The targets compare the length with 11000 and 13000 mm, and the trace keeps only the
            // first five plan diagnostics.
            summary = $"PATCH 657 REFERENCE 14-BLOCK RELAXED REPLAY: attempted=si, mode=reference-14-block-relaxed-replay, plans={attempted}/{plans.Count}, selected={(ok656 ? "si" : "no")}, best-plan={bestPlan}, L={(ok656 ? best.ToString("0.###") + " mm" : "-")}, target-11m={(ok656 && best <= 11000.0 ? "hit" : "miss")}, target-13m={(ok656 && best <= 13000.0 ? "hit" : "miss")}, complete={complete}, hard-valid={hardValid}, first-complete-ms={(firstHardMs > 0 ? firstHardMs.ToString(CultureInfo.InvariantCulture) : "-")}, best-partial={bestPartial}/{pieces.Count}@{bestPartialLengthMm:0.#}mm, fallback-moves={fallback}, kernel-tests={kernelChecks}, kernel-rejects={kernelRejects}, generated={generated}, budget={totalBudgetSeconds:0.###}s, tempo={watch.Elapsed.TotalSeconds:0.###}s, trace={(diag.Count>0 ? string.Join(" | ", diag.Take(5)) : "-")}, next={(ok656 && best <= 13000.0 ? "selector-if-shorter-hardvalid" : "relaxed-replay-needs-more-block-recovery")}.";
            return ok656;
        }

        /// <summary>
        /// Builds up to five named plans over the same block count. They differ in target block
        /// width, edge mode, slot order and candidate limit.
        /// </summary>
        private static List<ReferenceRecipe656Plan> BuildReferenceRecipe656Plans(List<CreaReferencePieceRecord> records, double areaHeight)
        {
            if (records.Count == 0) return new List<ReferenceRecipe656Plan>();
            // Left and right are the x extent of the reference layout; the envelope is at least 1
            // mm so the later divisions stay finite.
            double left = records.Min(r=>r.Bounds.Left), right=records.Max(r=>r.Bounds.Right), envelope=Math.Max(1,right-left);
            // About one block per 6.5 pieces, clamped to 6..18, and to 12..16 for 70 to 120
            // records. For example, 50 records give round(7.69) = 8 and 100 records give 15.
            int blocks = Math.Max(6, Math.Min(18, (int)Math.Round(records.Count/6.5)));
            if (records.Count>=70 && records.Count<=120) blocks=Math.Max(12,Math.Min(16,blocks));
            // With an area height above 1, the base width is 44% of it clamped to 580..720, so
            // 1500 mm gives 660. A NaN result falls back to 650.
            double baseW = Math.Max(580, Math.Min(720, areaHeight > 1 ? areaHeight*.44 : envelope/Math.Max(1,blocks))); if (!double.IsFinite(baseW) || baseW<1) baseW=650;
            double bottomReference = areaHeight > 0 ? areaHeight : records.Max(r=>r.Bounds.Bottom);
            double topTol=3, bottomTol=3;
            // Every plan uses the even step envelope/blocks as the basis for its edges.
            var plans = new List<ReferenceRecipe656Plan>{ new ReferenceRecipe656Plan{Name="relaxed-reference-14",TargetBlockWidth=baseW,BlockCount=blocks,Slots=Slots(blocks,envelope/Math.Max(1,blocks),"smooth"),CandidateLimit=260}};
            // This plan re-sorts slots block by block, then bottom, top and internal anchors, then
            // by descending area.
            plans.Add(new ReferenceRecipe656Plan{Name="relaxed-bottom-top",TargetBlockWidth=Math.Max(600,Math.Min(760,baseW+20)),BlockCount=blocks,Slots=Slots(blocks,envelope/Math.Max(1,blocks),"smooth").OrderBy(s=>s.BlockIndex).ThenBy(s=>s.Anchor=="bottom"?0:s.Anchor=="top"?1:2).ThenByDescending(s=>s.Area).ToList(),CandidateLimit=300});
            plans.Add(new ReferenceRecipe656Plan{Name="relaxed-large-small",TargetBlockWidth=Math.Max(600,Math.Min(780,baseW+40)),BlockCount=blocks,Slots=Slots(blocks,envelope/Math.Max(1,blocks),"coarse").OrderBy(s=>s.BlockIndex).ThenByDescending(s=>s.Area).ToList(),CandidateLimit=320});
            plans.Add(new ReferenceRecipe656Plan{Name="relaxed-wide-overflow",TargetBlockWidth=Math.Max(640,Math.Min(820,baseW+70)),BlockCount=blocks,Slots=Slots(blocks,envelope/Math.Max(1,blocks),"smooth"),CandidateLimit=360});
            plans.Add(new ReferenceRecipe656Plan{Name="relaxed-tight-shift",TargetBlockWidth=Math.Max(560,Math.Min(680,baseW-30)),BlockCount=blocks,Slots=Slots(blocks,envelope/Math.Max(1,blocks),"coarse"),CandidateLimit=300});
            // Plans without slots are dropped, and duplicate names keep their first entry.
            return plans.Where(p=>p.Slots.Count>0).GroupBy(p=>p.Name,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToList();

            // Builds blockCount+1 edges. Each inner edge blends the even split with the quantile
            // edge if that edge lies far enough inside: 55/45 in "smooth" mode (beyond 0.35 step),
            // 35/65 in "coarse" mode (beyond 0.5 step). Example with left 0, step 1000 and a
            // quantile edge at 1200: smooth gives 1090, coarse gives 1130.
            List<ReferenceRecipe656Slot> Slots(int blockCount, double step, string smoothMode)
            {
                var smoothEdges = ReferenceRecipe656SmoothEdges(records, blockCount);
                var edges = new List<double>{left};
                for(int i=1;i<blockCount;i++){
                    double ideal = left + i * step;
                    // A missing key leaves smooth at 0, which is blended only if 0 passes the
                    // range test.
                    double smooth = 0; smoothEdges.TryGetValue(i, out smooth);
                    if (smoothMode == "smooth" && smooth > left + step * 0.35 && smooth < right - step * 0.35) ideal = (ideal * 0.55) + (smooth * 0.45);
                    else if (smoothMode == "coarse" && smooth > left + step * 0.50 && smooth < right - step * 0.50) ideal = (ideal * 0.35) + (smooth * 0.65);
                    edges.Add(ideal);
                }
                // Clamping keeps the edges within left..right and non-decreasing, so equal edges
                // produce empty blocks.
                edges.Add(right); Monotonic(edges,left,right);
                var list = new List<ReferenceRecipe656Slot>();
                for(int bi=0;bi<blockCount;bi++) list.AddRange(ReferenceRecipe656Blocks(records,bi+1,edges[bi],edges[bi+1],RoughBottom(records,bottomReference,topTol,bottomTol)));
                var seen = new HashSet<ReferenceRecipe656Key>();
                // Slots are sorted across all blocks by anchor (bottom, top, internal), then by
                // larger area. The set keeps only the first slot for each piece and rotation pair.
                return list.OrderBy(s=>s.Anchor=="bottom"?0:s.Anchor=="top"?1:2).ThenByDescending(s=>s.Area).Where(s=>seen.Add(new ReferenceRecipe656Key(s.Piece,s.RotationDeg))).ToList();
            }
        }

        // Confini naturali tra i blocchi: a meta' tra i centri dei pezzi che cadono ai quantili del blocco.
        private static Dictionary<int, double> ReferenceRecipe656SmoothEdges(List<CreaReferencePieceRecord> records, int blockCount)
        {
            // Sorting by centre X makes edge i fall between the two pieces around quantile
            // i/blockCount.
            var edges = new Dictionary<int, double>();
            var ordered = records.OrderBy(r => r.CenterX).ToList();
            // Fewer than two records or blocks give no edges, and callers then fall back to even
            // edges.
            if (ordered.Count < 2 || blockCount < 2) return edges;
            for (int i = 1; i < blockCount; i++)
            {
                // k is clamped to 1..n-1 so that both neighbours exist. Math.Round rounds halves
                // to even, so n=10 and 4 blocks give k=round(2.5)=2 for i=1, the midpoint of the
                // 2nd and 3rd centres.
                int k = Math.Max(1, Math.Min(ordered.Count - 1, (int)Math.Round(i * ordered.Count / (double)blockCount)));
                edges[i] = (ordered[k - 1].CenterX + ordered[k].CenterX) * 0.5;
            }
            return edges;
        }

        /// <summary>
        /// Clamps each edge into left..right, then raises it to the previous edge. With right 1000,
        /// [0, 500, 400, 1200] becomes [0, 500, 500, 1000].
        /// </summary>
        private static void Monotonic(List<double> edges, double left, double right)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                edges[i] = Math.Max(left, Math.Min(right, edges[i]));
                if (i > 0 && edges[i] < edges[i - 1]) edges[i] = edges[i - 1];
            }
        }

        // Limiti di ancoraggio del layout di riferimento: sotto Top il pezzo tocca il bordo alto, oltre Bottom quello basso.
        private static (double Top, double Bottom) RoughBottom(List<CreaReferencePieceRecord> records, double bottomReference, double topTolerance, double bottomTolerance)
        {
            // Top is the highest piece top plus the tolerance. Bottom is the lower of the
            // reference bottom and the lowest piece bottom, minus the tolerance, and is never
            // above top. For example, tops from 0 with tolerance 3 give 3, and a lowest bottom of
            // 1498 in a 1500 area gives 1495.
            double top = records.Min(r => r.Bounds.Top) + topTolerance;
            double bottom = Math.Min(bottomReference, records.Max(r => r.Bounds.Bottom)) - bottomTolerance;
            return (top, Math.Max(top, bottom));
        }

        private static List<ReferenceRecipe656Slot> ReferenceRecipe656Blocks(List<CreaReferencePieceRecord> records, int blockNumber, double blockLeft, double blockRight, (double Top, double Bottom) anchors)
        {
            var slots = new List<ReferenceRecipe656Slot>();
            // The span is at least 1 so that the normalized Y position stays finite when the
            // anchors meet.
            double span = Math.Max(1.0, anchors.Bottom - anchors.Top);
            // Pieces are assigned by centre in a half-open range, so a centre that lies exactly on
            // an edge goes to the block on its right.
            foreach (var record in records.Where(r => r.CenterX >= blockLeft && r.CenterX < blockRight))
            {
                // Left position relative to the free width in the block, snapped to 0, 0.5 or 1 at
                // 0.33 and 0.66. For example, a block 0..700 with a piece at left 100 and width
                // 400 gives 100/300 ≈ 0.333, so 0.5.
                double xBand = (record.Bounds.Left - blockLeft) / Math.Max(1.0, blockRight - blockLeft - record.Bounds.Width);
                // The top test runs first, so a piece that touches both limits is anchored top.
                string anchor = record.Bounds.Top <= anchors.Top ? "top" : record.Bounds.Bottom >= anchors.Bottom ? "bottom" : "internal";
                double yCenter = (record.Bounds.Top + record.Bounds.Height * 0.5 - anchors.Top) / span;
                // The block number comes in one-based and is stored zero-based; internal pieces
                // get a Y band clamped to 0.15..0.85 so they stay apart from the anchored 0 and 1.
                slots.Add(new ReferenceRecipe656Slot
                {
                    Piece = record.Piece,
                    BlockIndex = blockNumber - 1,
                    XBand = xBand < 0.33 ? 0.0 : xBand > 0.66 ? 1.0 : 0.5,
                    YBand = anchor == "top" ? 0.0 : anchor == "bottom" ? 1.0 : Math.Max(0.15, Math.Min(0.85, yCenter)),
                    Anchor = anchor,
                    Area = record.Area
                });
            }
            return slots;
        }
    }
}
