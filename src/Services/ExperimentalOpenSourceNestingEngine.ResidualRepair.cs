/*
 * Repairs overlap and containment conflicts in a nesting layout by trying small translations of
 * single pieces, and turns validator problem text and envelope sizes into numeric scores and
 * status strings. The two residual-repair loops validate the whole layout, parse a "name<->name"
 * pair from the problem text, ask TryFindTargetedRepairMove660F for the lowest-scoring shift of
 * either piece, and write that shift back into the caller's list before validating again.
 * TryMicroRepairPlacementList660C instead walks the list in order, checks each piece against the
 * ones before it and nudges invalid ones through TryMicroRepairPlacement660C. The repair methods
 * change the passed list in place and build their trace strings with AppendTrace660C, where "-"
 * means nothing recorded yet. The envelope helpers fill and check size fields on an
 * ExternalImportPreview660, and ScoreRelaxState660I with its helpers ranks states, with problems
 * raising the score and a hard-valid layout lowering it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {

        /// <summary>
        /// Ranks a direction vector by shape: 0 for purely horizontal, 1 for purely vertical, 2 for
        /// an exact 45° diagonal and 3 for anything else, such as (2,1). The 1e-6 tolerance absorbs
        /// rounding in a component that should be zero.
        /// </summary>
        private static double DirectionPriority660J(Point direction)
        {
            double ax = Math.Abs(direction.X);
            double ay = Math.Abs(direction.Y);
            if (ax > 0.0 && ay <= 1e-6) return 0.0;
            if (ay > 0.0 && ax <= 1e-6) return 1.0;
            // A zero vector fails both tests above (neither component is above zero) and lands
            // here, so (0,0) is ranked 2, like a diagonal.
            if (Math.Abs(ax - ay) <= 1e-6) return 2.0;
            return 3.0;
        }

        /// <summary>
        /// Returns the largest absolute number found after any "vertex=…/" or "unclean=…/" marker
        /// or after a standalone "d=" in the problem text, or 0 when the text is blank or nothing
        /// matches. For "vertex=False / 23.700; d=6.786" both loops run and the result is 23.7.
        /// </summary>
        private static double ExtractResidualDepthMm660J(string problem)
        {
            if (string.IsNullOrWhiteSpace(problem)) return 0.0;
            double max = 0.0;
            // Formato prodotto dai validatori FREE: vertex=False / 23.700  oppure unclean=True / 2.000.
            foreach (Match m in Regex.Matches(problem, @"(?:vertex|unclean)\s*=\s*(?:True|False)\s*/\s*(?<v>[0-9]+(?:[\.,][0-9]+)?)", RegexOptions.IgnoreCase))
            {
                // Replacing a comma with a dot before parsing with the invariant culture makes
                // "2,5" and "2.5" both read as 2.5 whatever the machine's locale.
                if (double.TryParse(m.Groups["v"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                {
                    max = Math.Max(max, Math.Abs(v));
                }
            }
            // Formato alternativo: d=6.786.
            foreach (Match m in Regex.Matches(problem, @"\bd\s*=\s*(?<v>[0-9]+(?:[\.,][0-9]+)?)", RegexOptions.IgnoreCase))
            {
                if (double.TryParse(m.Groups["v"].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                {
                    max = Math.Max(max, Math.Abs(v));
                }
            }
            return max;
        }

        /// <summary>
        /// Combines a layout state's validity, envelope fit and repair effort into one number where
        /// problems add and hard validity subtracts. Worked case: hard-valid, envelope "ok", width
        /// 1002 against an external 1000, equal heights, deltaH 0, depth 0, one repair, 3 mm moved,
        /// one piece: -1000000 + 2*220 + 18 + 3*4 + 9 = -999521.
        /// </summary>
        private static double ScoreRelaxState660I(
            bool hardValid,
            bool timedOut,
            string problem,
            string envelopeStatus,
            double externalEnvelopeW,
            double externalEnvelopeH,
            double envelopeW,
            double envelopeH,
            double deltaW,
            double deltaH,
            int repairCount,
            double movedDistanceMm,
            int movedPieceCount,
            double residualDepthMm)
        {
            // A timed-out state gets a fixed 1e9 before any other input is looked at.
            if (timedOut) return 1.0e9;
            // A hard-valid state starts a million below zero; an invalid one starts at the problem
            // penalty, which is at least 100000 for any non-empty problem other than "-".
            double score = hardValid ? -1000000.0 : ProblemPenalty660I(problem);
            // Any envelope status other than "ok", compared without case, adds a flat 500000.
            if (!string.Equals(envelopeStatus, "ok", StringComparison.OrdinalIgnoreCase)) score += 500000.0;
            // A reconstructed width above the external one costs 220 per mm, a width below it
            // costs 70 per mm, and only height above the external height is charged, at 180 per
            // mm.
            double shrink = Math.Max(0.0, envelopeW - externalEnvelopeW);
            double growth = Math.Max(0.0, externalEnvelopeW - envelopeW);
            double heightDelta = Math.Max(0.0, envelopeH - externalEnvelopeH);
            score += shrink * 220.0;
            score += growth * 70.0;
            score += heightDelta * 180.0;
            score += deltaH * 35.0;
            // Residual depth weighs 25000 per mm, so even a 0.1 mm leftover adds 2500, more than
            // many millimetres of envelope change.
            score += Math.Max(0.0, residualDepthMm) * 25000.0;
            score += repairCount * 18.0;
            score += movedDistanceMm * 4.0;
            score += movedPieceCount * 9.0;
            return score;
        }

        /// <summary>
        /// Turns problem text into a penalty: 0 for blank or "-", else a 100000 base plus fixed
        /// amounts for each keyword found in the upper-cased text, plus 20000 per mm of residual
        /// depth capped at 80000. Example: "FULLY-INSIDE A1&lt;-&gt;B2 d=1.5" gives 100000 + 240000
        /// + 30000 = 370000.
        /// </summary>
        private static double ProblemPenalty660I(string problem)
        {
            if (string.IsNullOrWhiteSpace(problem) || problem == "-") return 0.0;
            string upper = problem.ToUpperInvariant();
            double penalty = 100000.0;
            if (upper.Contains("FULLY-INSIDE")) penalty += 240000.0;
            if (upper.Contains("HARD-NESTING-OVERLAP")) penalty += 120000.0;
            // "HARD-NESTING-OVERLAP" also contains "OVERLAP", so such text collects both amounts,
            // 200000 on top of the base.
            if (upper.Contains("OVERLAP")) penalty += 80000.0;
            if (upper.Contains("VERTEX")) penalty += 12000.0;
            if (upper.Contains("TIMEBOX")) penalty += 500000.0;
            double depth660i = ExtractResidualDepthMm660J(problem);
            // The cap is reached at a depth of 4 mm; deeper residuals add no more.
            if (depth660i > 0.0) penalty += Math.Min(80000.0, depth660i * 20000.0);
            return penalty;
        }

        /// <summary>
        /// Empties the target list and refills it with what ClonePlacements660E returns for the
        /// source, so callers keep the same target list instance.
        /// </summary>
        private static void CopyPlacements660I(IReadOnlyList<ExperimentalKernelPlacement> source, List<ExperimentalKernelPlacement> target)
        {
            target.Clear();
            foreach (var p in ClonePlacements660E(source)) target.Add(p);
        }

        /// <summary>
        /// Builds a text key for a layout that ignores list order by sorting on piece name, with
        /// offsets rounded to three decimals and rotation to one, so shifts below 0.0005 mm give
        /// the same key. Null entries and entries without a piece are skipped; a null or empty list
        /// gives "empty". One entry looks like "A1:10.5:0:90".
        /// </summary>
        private static string BuildRelaxSignature660I(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            if (placements == null || placements.Count == 0) return "empty";
            return string.Join("|", placements
                .Where(p => p != null && p.Piece != null)
                .OrderBy(p => p.Piece.Name)
                .Select(p => $"{p.Piece.Name}:{p.OffsetX:0.###}:{p.OffsetY:0.###}:{p.RotationDeg:0.#}"));
        }

        /// <summary>
        /// Produces a one-line diagnostic of a relax state; moved piece names are sorted and at
        /// most 12 of them are listed, joined with "/".
        /// </summary>
        private static string FormatRelaxState660I(ExternalRelaxRepairState660I state)
        {
            if (state == null) return "state-null";
            string moved = state.MovedPieceNames == null || state.MovedPieceNames.Count == 0
                ? "-"
                : string.Join("/", state.MovedPieceNames.OrderBy(x => x).Take(12));
            return $"hard={(state.HardValid ? "si" : "no")},score={state.Score:0.###},repairs={state.RepairCount},moved={moved},dist={state.MovedDistanceMm:0.###},depth={state.ResidualDepthMm:0.###}," +
                   $"env={state.EnvelopeWidthMm:0.###}x{state.EnvelopeHeightMm:0.###}/{state.EnvelopeStatus},problem={state.Problem},trace={state.Trace}";
        }

        /// <summary>
        /// v660.h: dopo la polish, non arrendiamoci al primo blocco. Per ogni residuo
        /// FULLY-INSIDE/OVERLAP testiamo tutti i pezzi coinvolti e spostamenti
        /// multi-passo/multi-direzione, poi accettiamo solo la mossa che riduce il conflitto.
        /// </summary>
        private static bool TryGlobalDeepNestResidualRepair660H(
            List<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            double externalEnvelopeW,
            double externalEnvelopeH,
            Stopwatch previewStopwatch660G,
            int previewTimeboxMs660G,
            out int repairCount,
            out string trace)
        {
            repairCount = 0;
            trace = "-";
            // Unlike the micro-repair list, an empty input counts as a failure here and not as
            // already valid.
            if (placements == null || placements.Count == 0)
            {
                trace = "input-vuoto";
                return false;
            }

            string residual = "-";
            var signatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Each pass applies at most one move, so 24 passes bound both the work and the number
            // of moves.
            for (int pass = 1; pass <= 24; pass++)
            {
                // The timebox is checked before validation on every pass; returning here leaves in
                // the caller's list every move applied so far.
                if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:timebox elapsed={previewStopwatch660G?.ElapsedMilliseconds ?? 0L}ms limit={previewTimeboxMs660G}ms;residual={residual}");
                    return false;
                }

                // The whole layout is validated first on each pass, so a layout that is already
                // clean returns true with zero repairs; passes = pass-1 is the number of moves
                // that were needed.
                if (ValidateFastPhysical653Final(placements, kernelValidator, out residual))
                {
                    trace = AppendTrace660C(trace, $"final-ok-after={repairCount},passes={pass - 1}");
                    return true;
                }

                // Without a "name<->name" pair in the residual text there is nothing to target, so
                // the loop stops instead of guessing.
                if (!TryExtractResidualPair660F(residual, out string piecePrincipalName, out string pieceSecondaryName))
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:pair-non-rilevata:{residual}");
                    return false;
                }

                int principalIndex = FindPlacementIndexByPieceName660F(placements, piecePrincipalName);
                int secondaryIndex = FindPlacementIndexByPieceName660F(placements, pieceSecondaryName);
                if (principalIndex < 0 || secondaryIndex < 0)
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:pezzi-non-trovati:{piecePrincipalName}/{pieceSecondaryName};residual={residual}");
                    return false;
                }

                // Both pieces of the pair are offered, so the chosen move may shift either of
                // them.
                if (!TryFindTargetedRepairMove660F(placements, new[] { principalIndex, secondaryIndex },
                        residual, kernelValidator, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH,
                        out ExperimentalPlacementRepair660C bestMove, out string residualTrace))
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:residual={residual};nessuna-mossa:{residualTrace}");
                    return false;
                }

                // The candidate reuses the original Piece object, so a reference lookup finds the
                // slot to overwrite even when names repeat or differ in case.
                int movedIndex = FindPlacementIndexByPieceReference660F(placements, bestMove.Placement.Piece);
                if (movedIndex < 0)
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:target-non-trovato:{bestMove.Placement.Piece?.Name ?? "?"}");
                    return false;
                }

                // The key is the piece name plus the displacement rounded to three decimals;
                // meeting the same key again means the search is proposing a move it already made,
                // and the loop is ended as a cycle.
                string signature = $"{bestMove.Placement.Piece?.Name ?? "?"}:{bestMove.Dx:0.###}:{bestMove.Dy:0.###}";
                if (!signatures.Add(signature) && repairCount > 0)
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:ciclo-rilevato:{signature};residual={residual};{residualTrace}");
                    return false;
                }

                // The move is written straight into the caller's list, replacing the old placement
                // object in that slot.
                placements[movedIndex] = bestMove.Placement;
                repairCount++;
                trace = AppendTrace660C(trace,
                    $"pass{pass}:residual={residual};" +
                    $"move={bestMove.Placement.Piece?.Name ?? "?"},dx={bestMove.Dx:0.###},dy={bestMove.Dy:0.###}," +
                    $"growth={bestMove.LengthGrowth:0.###},score={bestMove.Penalty:0.###};{residualTrace}");
            }

            // After the last pass one more validation runs, because the 24th move may have cleared
            // the final conflict.
            if (!ValidateFastPhysical653Final(placements, kernelValidator, out residual))
            {
                trace = AppendTrace660C(trace, $"residual-final-after-{24}:{residual}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same find-pair-then-move loop as the deep-nest variant, but with at most 8 passes, no
        /// timebox and no cycle detection; an empty input returns false with the trace left as "-".
        /// </summary>
        private static bool TryTargetedResidualRepair660F(
            List<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            double externalEnvelopeW,
            double externalEnvelopeH,
            out int repairCount,
            out string trace)
        {
            repairCount = 0;
            trace = "-";
            if (placements == null || placements.Count == 0) return false;

            string problem = "-";
            for (int pass = 1; pass <= 8; pass++)
            {
                if (ValidateFastPhysical653Final(placements, kernelValidator, out problem))
                {
                    trace = AppendTrace660C(trace, $"final-ok-after={repairCount}");
                    return true;
                }

                if (!TryExtractResidualPair660F(problem, out string pieceA, out string pieceB))
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:pair-non-rilevata:{problem}");
                    return false;
                }

                int indexA = FindPlacementIndexByPieceName660F(placements, pieceA);
                int indexB = FindPlacementIndexByPieceName660F(placements, pieceB);
                if (indexA < 0 || indexB < 0)
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:pezzi-non-trovati:{pieceA}/{pieceB};residual={problem}");
                    return false;
                }

                if (!TryFindTargetedRepairMove660F(placements, new[] { indexA, indexB },
                        problem, kernelValidator, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH,
                        out ExperimentalPlacementRepair660C bestMove, out string residualTrace))
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:residual={problem};nessuna-mossa:{residualTrace}");
                    return false;
                }

                int movedIndex = FindPlacementIndexByPieceReference660F(placements, bestMove.Placement.Piece);
                if (movedIndex < 0)
                {
                    trace = AppendTrace660C(trace, $"pass{pass}:target-non-trovato:{bestMove.Placement.Piece?.Name ?? "?"}");
                    return false;
                }

                // As in the deep-nest loop, each accepted move replaces the placement in the
                // caller's list, so a later failure keeps earlier moves.
                placements[movedIndex] = bestMove.Placement;
                repairCount++;
                trace = AppendTrace660C(trace,
                    $"pass{pass}:residual={problem};" +
                    $"move={bestMove.Placement.Piece?.Name ?? "?"},dx={bestMove.Dx:0.###},dy={bestMove.Dy:0.###}," +
                    $"growth={bestMove.LengthGrowth:0.###},score={bestMove.Penalty:0.###};{residualTrace}");
            }

            if (!ValidateFastPhysical653Final(placements, kernelValidator, out problem))
            {
                trace = AppendTrace660C(trace, "residual-final:" + problem);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches small translations of each candidate piece and returns the lowest-scoring one
        /// whose layout stays inside the allowed envelope. For every distinct index it tries 15
        /// step lengths times 16 directions, 240 shifts per piece, checks strip bounds, validates
        /// the moved piece against the rest, validates a full copy of the layout, checks the
        /// envelope and scores it. The caller's list is only read here.
        /// </summary>
        private static bool TryFindTargetedRepairMove660F(
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            IReadOnlyList<int> candidateIndexes,
            string residualProblem,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            double externalEnvelopeW,
            double externalEnvelopeH,
            out ExperimentalPlacementRepair660C bestMove,
            out string trace)
        {
            bestMove = null;
            trace = "-";
            if (placements == null || candidateIndexes == null || candidateIndexes.Count == 0)
            {
                trace = "input-vuoto";
                return false;
            }

            // Steps are actual distances in mm because each direction is scaled to unit length
            // below.
            double[] steps = { 0.05, 0.10, 0.15, 0.20, 0.25, 0.30, 0.40, 0.50, 0.75, 1.0, 1.5, 2.0, 3.0, 4.0, 5.0 };
            Point[] directions =
            {
                new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1),
                new Point(1, 1), new Point(1, -1), new Point(-1, 1), new Point(-1, -1),
                new Point(2, 1), new Point(2, -1), new Point(-2, 1), new Point(-2, -1),
                new Point(1, 2), new Point(1, -2), new Point(-1, 2), new Point(-1, -2)
            };

            int tested = 0;
            int targetValid = 0;
            int fullyValid = 0;
            string firstReject = "-";

            // Distinct stops a repeated index from being searched twice; out-of-range indexes and
            // empty slots are skipped without error.
            foreach (int idx in candidateIndexes.Distinct())
            {
                if (idx < 0 || idx >= placements.Count) continue;
                ExperimentalKernelPlacement current = placements[idx];
                if (current == null || current.Piece == null) continue;

                foreach (double step in steps)
                {
                    foreach (Point dir in directions)
                    {
                        double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                        if (len <= 0.0) continue;

                        // Normalising makes the step the true distance: direction (2,1) with step
                        // 1.0 has length about 2.236, giving dx about 0.894 and dy about 0.447.
                        double dx = dir.X / len * step;
                        double dy = dir.Y / len * step;
                        var candidate = new ExperimentalKernelPlacement
                        {
                            Piece = current.Piece,
                            OffsetX = current.OffsetX + dx,
                            OffsetY = current.OffsetY + dy,
                            RotationDeg = current.RotationDeg
                        };

                        Rect bounds = boundsProvider(candidate);
                        // Marginal-repair bad BOUNDS vector motor: permetti fino a 0.5mm sotto y=0
                        // per compensare FREE bounds buffer, evitare reposizioni inutili.
                        if (bounds.IsEmpty) continue;
                        // Only candidates whose bounds stay within the strip height plus 0.5 mm
                        // either side go on to validation; candidates with empty bounds are
                        // dropped just above.
                        if (bounds.Top < -0.5 || bounds.Bottom > stripHeightMm + 0.5) continue;
                        // The tested counter therefore counts only candidates that passed the
                        // bounds test, not all 240 per piece.
                        tested++;

                        // Every other placement, including ones that may themselves still
                        // conflict, is used as the fixed set for the moved piece.
                        var others = new List<ExperimentalKernelPlacement>(placements.Count - 1);
                        for (int j = 0; j < placements.Count; j++)
                        {
                            if (j == idx) continue;
                            others.Add(placements[j]);
                        }

                        ExperimentalKernelValidationResult targetResult = kernelValidator(candidate, others);
                        if (targetResult.IsInvalid)
                        {
                            // Only the first rejection reason is kept, to give the trace one
                            // concrete example when no move is found.
                            if (firstReject == "-")
                            {
                                firstReject = $"{current.Piece.Name}:target-reject:{targetResult.Kind}:{targetResult.Pair}:{targetResult.Reason}";
                            }
                            continue;
                        }
                        targetValid++;

                        // A piece that is valid against the others does not prove the whole layout
                        // is valid, so a copy with the candidate swapped in is checked as a whole.
                        var full = ClonePlacements660E(placements);
                        full[idx] = candidate;
                        bool finalOk = ValidateFastPhysical653Final(full, kernelValidator, out string finalResidual);
                        // A layout that still has some residual is not discarded: it is scored
                        // without the bonus, so a move that only clears the targeted conflict can
                        // still win and the caller's next pass deals with the new residual.
                        if (finalOk) fullyValid++;
                        else if (firstReject == "-") firstReject = $"{current.Piece.Name}:layout-residual:{finalResidual}";

                        ComputePlacementEnvelope660E(full, boundsProvider, out double fullW, out double fullH, out _, out _);
                        string envStatus = CheckTargetedRepairEnvelope660F(externalEnvelopeW, externalEnvelopeH, fullW, fullH, out double deltaW, out double deltaH);
                        // The envelope check overrides validity: a candidate that makes the layout
                        // fully valid is still thrown away if the envelope status is not "ok".
                        if (!string.Equals(envStatus, "ok", StringComparison.OrdinalIgnoreCase))
                        {
                            if (firstReject == "-") firstReject = $"{current.Piece.Name}:env-reject:{envStatus}";
                            continue;
                        }

                        // Width beyond the external width costs 100 per mm, width below it costs
                        // 10 per mm, deltaH costs 8 per mm, plus the step, half of |dy| and 0.15
                        // per mm of leftward travel; a fully valid layout earns -10000.
                        double lengthGrowth = Math.Max(0.0, fullW - externalEnvelopeW);
                        double heightPenalty = Math.Max(0.0, externalEnvelopeW - fullW) * 10.0;
                        double heightDelta = deltaH * 8.0;
                        // Example: fully valid, width 0.3 over, deltaH 0.2, step 0.5 straight up:
                        // -10000 + 30 + 1.6 + 0.5 + 0.25 = -9967.65.
                        double score = (finalOk ? -10000.0 : 0.0) + lengthGrowth * 100.0 + heightPenalty + heightDelta + step + Math.Abs(dy) * 0.5 + (dx < 0 ? Math.Abs(dx) * 0.15 : 0.0);
                        // The strict comparison keeps the earlier candidate on ties, which favours
                        // the first piece index, then the smaller step, then the earlier direction
                        // in the list.
                        if (bestMove == null || score < bestMove.Penalty)
                        {
                            bestMove = new ExperimentalPlacementRepair660C
                            {
                                Placement = candidate,
                                Dx = dx,
                                Dy = dy,
                                LengthGrowth = lengthGrowth,
                                Penalty = score
                            };
                            // The trace is taken when a new best appears, so its counters show
                            // progress at that moment; the final totals are appended after the
                            // loops.
                            trace = $"tested={tested},target-valid={targetValid},full-valid={fullyValid},best={current.Piece.Name},layout-valid={(finalOk ? "si" : "no")},after={(finalOk ? "OK" : finalResidual)}";
                        }
                    }
                }
            }

            if (bestMove == null)
            {
                // With no move found, the trace holds the counters, the residual being worked on
                // and the first rejection reason.
                trace = $"tested={tested},target-valid={targetValid},full-valid={fullyValid},residual={residualProblem},first-reject={firstReject}";
                return false;
            }

            trace = AppendTrace660C(trace, $"tested={tested},target-valid={targetValid},full-valid={fullyValid}");
            return true;
        }

        /// <summary>
        /// Reads the first "name&lt;-&gt;name" pair from the problem text, where a name is letters
        /// followed by digits with an optional "+digits" suffix. From "OVERLAP P12&lt;-&gt;Q3+1" it
        /// returns "P12" and "Q3+1"; a bare name such as "A" without digits does not match.
        /// </summary>
        private static bool TryExtractResidualPair660F(string problem, out string firstPieceName, out string secondPieceName)
        {
            firstPieceName = string.Empty;
            secondPieceName = string.Empty;
            if (string.IsNullOrWhiteSpace(problem)) return false;
            Match m = Regex.Match(problem, @"(?<a>[A-Za-z]+\d+(?:\+\d+)?)\s*<->\s*(?<b>[A-Za-z]+\d+(?:\+\d+)?)", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            firstPieceName = m.Groups["a"].Value.Trim();
            secondPieceName = m.Groups["b"].Value.Trim();
            return !string.IsNullOrWhiteSpace(firstPieceName) && !string.IsNullOrWhiteSpace(secondPieceName);
        }

        /// <summary>
        /// Returns the first index whose piece name equals the given name without regard to case,
        /// or -1 for a null list, a blank name or no match. Null entries compare as an empty name
        /// and so never match.
        /// </summary>
        private static int FindPlacementIndexByPieceName660F(IReadOnlyList<ExperimentalKernelPlacement> placements, string pieceName)
        {
            if (placements == null || string.IsNullOrWhiteSpace(pieceName)) return -1;
            for (int i = 0; i < placements.Count; i++)
            {
                string currentName = placements[i]?.Piece?.Name ?? string.Empty;
                if (string.Equals(currentName, pieceName, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Matches by object identity rather than by name; if the same piece object sits in two
        /// slots, the first slot is returned.
        /// </summary>
        private static int FindPlacementIndexByPieceReference660F(IReadOnlyList<ExperimentalKernelPlacement> placements, Models.IsoPiece piece)
        {
            if (placements == null || piece == null) return -1;
            for (int i = 0; i < placements.Count; i++)
            {
                if (ReferenceEquals(placements[i]?.Piece, piece)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Joins trace fragments with " | ", treating blank text and "-" as nothing. A blank or "-"
        /// addition leaves the current trace unchanged, with blank turned into "-"; otherwise the
        /// combined text is passed through SanitizeDiagnosticText658 on every append.
        /// </summary>
        private static string AppendTrace660C(string current, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition) || addition == "-")
            {
                return string.IsNullOrWhiteSpace(current) ? "-" : current;
            }

            if (string.IsNullOrWhiteSpace(current) || current == "-")
            {
                return SanitizeDiagnosticText658(addition);
            }
            return SanitizeDiagnosticText658(current + " | " + addition);
        }

        /// <summary>
        /// Calcola l'envelope reale (unione dei bounds dei placements) e la salva nella preview.
        /// </summary>
        private static void ComputePreviewEnvelope660C(
            ExternalImportPreview660 preview,
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider)
        {
            if (preview == null || placements == null || boundsProvider == null) return;
            // Starting from Rect.Empty and skipping empty bounds means the union covers only
            // pieces that have bounds; if none do, all four fields are set to 0.
            Rect union = Rect.Empty;
            foreach (var p in placements)
            {
                var b = boundsProvider(p);
                if (b.IsEmpty) continue;
                union = union.IsEmpty ? b : Rect.Union(union, b);
            }
            preview.EnvelopeWidthMm = union.IsEmpty ? 0.0 : union.Width;
            preview.EnvelopeHeightMm = union.IsEmpty ? 0.0 : union.Height;
            preview.MinX = union.IsEmpty ? 0.0 : union.Left;
            preview.MinY = union.IsEmpty ? 0.0 : union.Top;
        }

        /// <summary>
        /// v662.x360: confronta l'envelope DXF importata con l'envelope ricostruita
        /// dopo nesting. Se diverge oltre tolleranza, lo segnala con dettagli utili
        /// per diagnosticare trailing, fitting, o swap D↔H.
        /// </summary>
        private static string ValidatePreviewEnvelope660D(ExternalImportPreview660 preview)
        {
            // Writes both deltas before any check, so they are filled even when a status of
            // missing is returned.
            if (preview == null) return "preview-null";
            double extW = preview.ExternalEnvelopeWidthMm;
            double extH = preview.ExternalEnvelopeHeightMm;
            double imW = preview.EnvelopeWidthMm;
            double imH = preview.EnvelopeHeightMm;
            preview.EnvelopeDeltaWidthMm = Math.Abs(imW - extW);
            preview.EnvelopeDeltaHeightMm = Math.Abs(imH - extH);
            if (extW <= 0.0 || extH <= 0.0)
            {
                preview.EnvelopeStatus = "external-envelope-missing";
                return preview.EnvelopeStatus;
            }
            if (imW <= 0.0 || imH <= 0.0)
            {
                preview.EnvelopeStatus = "reconstructed-envelope-missing";
                return preview.EnvelopeStatus;
            }

            // Tolleranza: bbox esatto A+B salvo trailing/reinsertion minori.
            // Per una sagoma retro-fascia la profondità B deve combaciare quasi al mm.
            double widthTol = Math.Max(80.0, extW * 0.035);
            double heightTol = Math.Max(3.0, extH * 0.01);
            bool widthOk = preview.EnvelopeDeltaWidthMm <= widthTol;
            bool heightOk = preview.EnvelopeDeltaHeightMm <= heightTol;
            // The 8% shrink test matters where the 80 mm floor is loose: for an external width of
            // 500 the tolerance is 80, so a width of 450 passes the delta test but 450 < 460 still
            // makes it a mismatch.
            bool trailingShrink = imW < extW * 0.92;
            // The height is rejected when it exceeds the external height by more than the
            // tolerance or falls below 92% of it, both tested apart from the delta check.
            bool heightSwap = imH > extH + heightTol || imH < extH * 0.92;
            if (widthOk && heightOk && !trailingShrink && !heightSwap)
            {
                preview.EnvelopeStatus = "ok";
                return "ok";
            }

            // A mismatch status carries both sizes and both deltas so that it can be read on its
            // own in a log.
            preview.EnvelopeStatus =
                $"mismatch:external={extW:0.###}x{extH:0.###}," +
                $"reconstructed={imW:0.###}x{imH:0.###}," +
                $"dW={preview.EnvelopeDeltaWidthMm:0.###},dH={preview.EnvelopeDeltaHeightMm:0.###}";
            return preview.EnvelopeStatus;
        }

        /// <summary>
        /// v660.x345: micro-repair finale. Se la polish locale ha spinto un pezzo oltre
        /// 0.1 mm, tentiamo prima una micro-mossa tangente/locale. Non cerchiamo qui un
        /// contatto decente: è riparazione ultima di sicurezza contro overlap.
        /// Il returnvalue indica SOLO se il layout finale è hard-valido.
        /// </summary>
        private static bool TryMicroRepairPlacementList660C(
            List<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            out int repairCount,
            out string trace)
        {
            repairCount = 0;
            trace = "-";
            // An empty or null list has nothing that can be invalid, so it counts as success.
            if (placements == null || placements.Count == 0) return true;

            // v360.6: micro-repair dopo overlap/fully-inside. Restano solo movimenti
            // piccoli e diagonali; nessun reset xmin globale.
            for (var pass = 1; pass <= 3; pass++)
            {
                bool changed = false;
                // The accepted set is rebuilt each pass, so every piece is validated only against
                // the pieces before it in the list, in their current or repaired positions; list
                // order therefore decides which piece of a conflicting pair is moved.
                var cumulative = new List<ExperimentalKernelPlacement>();
                for (var idx = 0; idx < placements.Count; idx++)
                {
                    var pl = placements[idx];
                    var validation = kernelValidator(pl, cumulative);
                    if (!validation.IsInvalid)
                    {
                        cumulative.Add(pl);
                        continue;
                    }

                    // The placement is wrapped with a zero shape score so that the single-piece
                    // repair can add its displacement to that score.
                    var cand = new ExternalPlacementCandidate660
                    {
                        Placement = pl,
                        ShapeScoreMm = 0.0,
                        AmbiguousRotation = false
                    };
                    var pieceNameForTrace = pl.Piece?.Name ?? $"idx{idx}";
                    // One piece that cannot be repaired ends the whole run with false, and the
                    // repairs already made to earlier pieces stay in the list.
                    if (!TryMicroRepairPlacement660C(cand, cumulative, kernelValidator, boundsProvider, stripHeightMm, out var repaired, out var involvedTrace))
                    {
                        trace = AppendTrace660C(trace, $"pass{pass}:{pieceNameForTrace}:{validation.Kind}:{validation.Pair}:{validation.Reason}; repair={involvedTrace}");
                        return false;
                    }

                    placements[idx] = repaired.Placement;
                    cumulative.Add(repaired.Placement);
                    repairCount++;
                    changed = true;
                    trace = AppendTrace660C(trace, $"pass{pass}:{pieceNameForTrace}:{involvedTrace}");
                }

                // A pass with no repair means every piece was valid against its predecessors, so
                // this returns true without the full-layout check used at the end.
                if (!changed) return true;
            }

            // The final full validation runs only when all three passes changed something.
            if (!ValidateFastPhysical653Final(placements, kernelValidator, out string finalProblem))
            {
                trace = AppendTrace660C(trace, "residual-final:" + finalProblem);
                return false;
            }
            return true;
        }

        private static bool TryMicroRepairPlacement660C(
            ExternalPlacementCandidate660 seedCandidate,
            IReadOnlyList<ExperimentalKernelPlacement> fixedPlacements,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            double stripHeightMm,
            out ExternalPlacementCandidate660 repairedCandidate,
            out string trace)
        {
            // The output defaults to the seed, so a caller gets the input candidate back when no
            // repair is found.
            repairedCandidate = seedCandidate;
            trace = "-";
            if (seedCandidate == null || seedCandidate.Placement == null)
            {
                trace = "seed-nullo";
                return false;
            }

            // A seed that already validates against the fixed placements is returned unmoved with
            // trace "gia-valido".
            var seedCheck = kernelValidator(seedCandidate.Placement, fixedPlacements);
            if (!seedCheck.IsInvalid)
            {
                trace = "gia-valido";
                return true;
            }

            // Piccola ricerca per evitare scatti di 30-90 mm: prova traslazioni crescenti
            // da 0.05 a 2 mm nelle direzioni principali, scegliendo la meno invasiva.
            double[] steps = { 0.05, 0.10, 0.15, 0.20, 0.25, 0.30, 0.40, 0.50, 0.75, 1.0, 1.5, 2.0 };
            // These directions are not normalised, so (2,0) and (0,±2) with the 2 mm step move 4
            // mm and a diagonal with the 2 mm step moves about 2.83 mm.
            System.Windows.Point[] directions = {
                new System.Windows.Point(1, 0),
                new System.Windows.Point(0, 1),
                new System.Windows.Point(0, -1),
                new System.Windows.Point(-1, 0),
                new System.Windows.Point(1, 1),
                new System.Windows.Point(1, -1),
                new System.Windows.Point(-1, 1),
                new System.Windows.Point(-1, -1),
                new System.Windows.Point(2, 0),
                new System.Windows.Point(0, 2),
                new System.Windows.Point(0, -2)
            };

            // The rightmost edge of the fixed placements starts at 0, so negative edges are
            // floored at 0.
            var fixedRight = 0.0;
            if (fixedPlacements != null && fixedPlacements.Count > 0)
            {
                foreach (var fp in fixedPlacements)
                {
                    var b = boundsProvider(fp);
                    if (!b.IsEmpty) fixedRight = Math.Max(fixedRight, b.Right);
                }
            }
            double seedRight = boundsProvider(seedCandidate.Placement).IsEmpty
                ? 0.0
                : boundsProvider(seedCandidate.Placement).Right;
            // Including the seed's own right edge means a candidate is charged for growth only
            // past the rightmost edge that already existed.
            double fixedRightBefore = Math.Max(fixedRight, seedRight);

            ExperimentalPlacementRepair660C best = null;
            foreach (var step in steps)
            {
                foreach (var dir in directions)
                {
                    var dx = dir.X * step;
                    var dy = dir.Y * step;
                    var candidate = new ExperimentalKernelPlacement
                    {
                        Piece = seedCandidate.Placement.Piece,
                        OffsetX = seedCandidate.Placement.OffsetX + dx,
                        OffsetY = seedCandidate.Placement.OffsetY + dy,
                        RotationDeg = seedCandidate.Placement.RotationDeg
                    };

                    var candidateBounds = boundsProvider(candidate);
                    // v360.6.x360: piccola tolleranza FREE-bounds. Non risposizionare per
                    // sbloccare bad BOUNDS vector.
                    if (!candidateBounds.IsEmpty && (candidateBounds.Top < -0.75 || candidateBounds.Bottom > stripHeightMm + 0.75)) continue;

                    // The candidate is validated only against the fixed placements passed in,
                    // which in the list repair are the pieces before it.
                    var validation = kernelValidator(candidate, fixedPlacements);
                    if (validation.IsInvalid) continue;

                    double right = candidateBounds.IsEmpty ? 0.0 : candidateBounds.Right;
                    double lengthGrowth = Math.Max(0.0, right - fixedRightBefore);
                    // v360.6.x360: penalizza gli spostamenti non orizzontali.
                    double yPenalty = Math.Abs(dy) * 1.25;
                    double backwardPenalty = dx < 0 ? Math.Abs(dx) * 0.25 : 0.0;
                    // Example: step 0.5 toward (-1,1) with no growth costs sqrt(0.5) + 0.625 +
                    // 0.125, about 1.457, while step 0.5 toward (1,0) that pushes the right edge
                    // out 0.5 mm costs 25 + 0.5 = 25.5, so the backward diagonal is chosen.
                    double penalty = lengthGrowth * 50.0 + Math.Sqrt(dx * dx + dy * dy) + yPenalty + backwardPenalty;
                    // Ties keep the earlier candidate, that is the smaller step and then the
                    // earlier direction.
                    if (best == null || penalty < best.Penalty)
                    {
                        best = new ExperimentalPlacementRepair660C
                        {
                            Placement = candidate,
                            Dx = dx,
                            Dy = dy,
                            Penalty = penalty,
                            LengthGrowth = lengthGrowth
                        };
                    }
                }
            }

            if (best == null)
            {
                // On failure the trace reports the seed's original conflict, since no candidate
                // was valid.
                trace = "no-micro-repair:" + seedCheck.Kind + ":" + seedCheck.Pair + ":" + seedCheck.Reason;
                return false;
            }

            // The displacement length is added to the shape score, so a repaired candidate carries
            // its cost of moving into later comparisons.
            repairedCandidate = new ExternalPlacementCandidate660
            {
                Placement = best.Placement,
                ShapeScoreMm = seedCandidate.ShapeScoreMm + Math.Sqrt(best.Dx * best.Dx + best.Dy * best.Dy),
                AmbiguousRotation = seedCandidate.AmbiguousRotation
            };
            trace = $"micro-shift dx={best.Dx:0.###},dy={best.Dy:0.###},growth={best.LengthGrowth:0.###}mm,from={seedCheck.Pair}";
            return true;
        }
    }
}
