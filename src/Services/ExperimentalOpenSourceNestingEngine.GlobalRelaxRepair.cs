/*
 * Tries to repair a nesting layout that fails hard validation by searching over small translations
 * of single pieces, with a beam of at most six states per pass. TryGlobalDeepNestRelaxRepair660I
 * scores the incoming layout through BuildRelaxRepairState660I, then reads the residual clashing
 * pair from each beam state's problem text. It gathers that pair plus nearby pieces with
 * CollectRelaxCandidateIndexes660I and expands them through BuildRelaxRepairMoves660I, whose step
 * lengths and directions come from BuildResidualGuidedSteps660J and
 * BuildResidualGuidedDirections660J. The first child that passes validation and fits the envelope
 * is copied back into the caller's list. One stopwatch and millisecond limit bound the whole
 * search and are checked before each pass and before each move.
 * ValidateMicroSeparationLocalCandidate660M and BuildMicroSeparationSteps660M provide a
 * per-moved-piece validity check and a step list capped at 1 mm for micro-separation candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using PriveVia.Models;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Compares the candidate with the original index by index and treats a piece as moved when
    /// OffsetX, OffsetY or RotationDeg differs by more than 1e-6. Each moved piece is then run
    /// through the kernel validator against every other candidate placement, and the method stops
    /// at the first invalid result. Only the first min(original, candidate) indexes are compared,
    /// so extra placements in the longer list are never counted as moved.
    /// </summary>
    private static bool ValidateMicroSeparationLocalCandidate660M(
        IReadOnlyList<ExperimentalKernelPlacement> originalPlacements,
        ExternalRelaxRepairMove660I candidate,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        out string problem,
        out double residualDepthMm,
        out int movedCount)
    {
        problem = "-";
        residualDepthMm = 0.0;
        movedCount = 0;
        if (originalPlacements == null || candidate == null || candidate.Placements == null)
        {
            problem = "local-input-vuoto";
            return false;
        }

        var changed = new List<int>();
        int cmp = Math.Min(originalPlacements.Count, candidate.Placements.Count);
        for (int i = 0; i < cmp; i++)
        {
            ExperimentalKernelPlacement a = originalPlacements[i];
            ExperimentalKernelPlacement b = candidate.Placements[i];
            // A null entry on either side at an index leaves that index out of the moved set.
            if (a == null || b == null) continue;
            if (Math.Abs(a.OffsetX - b.OffsetX) > 1e-6 || Math.Abs(a.OffsetY - b.OffsetY) > 1e-6 || Math.Abs(a.RotationDeg - b.RotationDeg) > 1e-6)
                changed.Add(i);
        }
        movedCount = changed.Count;
        // A candidate identical to the original is rejected instead of being validated, so an
        // unchanged layout cannot count as a local repair.
        if (changed.Count == 0)
        {
            problem = "local-no-moved-piece";
            return false;
        }

        // Difesa semantica: controlla ogni currentMoved contro tutti gli altri pezzi,
        // senza fidarsi solo dell'indice attuale della coppia.
        foreach (int idx in changed)
        {
            ExperimentalKernelPlacement moved = candidate.Placements[idx];
            // The other pieces include unchanged ones, so a moved piece is checked against the
            // whole layout and not only against its former partner.
            var others = new List<ExperimentalKernelPlacement>(candidate.Placements.Count - 1);
            for (int i = 0; i < candidate.Placements.Count; i++)
                if (i != idx) others.Add(candidate.Placements[i]);
            ExperimentalKernelValidationResult r = kernelValidator(moved, others);
            if (r.IsInvalid)
            {
                // The problem text has the form Kind:Pair:Reason, and the residual depth reported
                // to the caller is derived from that same string.
                problem = r.Kind + ":" + r.Pair + ":" + r.Reason;
                residualDepthMm = ExtractResidualDepthMm660J(problem);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns at most 1 mm micro-separation steps, ordered by closeness to a target depth. Example
    /// with residual 0.2: the residual terms add 0.205, 0.215, 0.225, 0.25 and 0.42, and the fixed
    /// list adds its values. The target is 0.225, so the order begins 0.225, 0.215, 0.205, then
    /// 0.200 and 0.250, which are tied at 0.025 from the target and broken by value.
    /// </summary>
    private static List<double> BuildMicroSeparationSteps660M(double residualDepthMm)
    {
        var steps = new List<double>();
        if (residualDepthMm > 0.0)
        {
            // Centra il residuo canonico, ma prova anche step leggermente sotto e sopra.
            Add(residualDepthMm + 0.005);
            Add(residualDepthMm + 0.015);
            Add(residualDepthMm + 0.025);
            Add(residualDepthMm + 0.050);
            Add(residualDepthMm * 2.0 + 0.020);
        }
        foreach (double v in new[] { 0.030, 0.050, 0.080, 0.100, 0.150, 0.200, 0.300, 0.500, 0.750, 1.000 })
            Add(v);

        // With no positive residual, only the fixed list is used and it is ranked around 0.05 mm.
        double targetDepthMm = residualDepthMm > 0.0 ? residualDepthMm + 0.025 : 0.050;
        return steps.OrderBy(x => Math.Abs(x - targetDepthMm)).ThenBy(x => x).ToList();

        void Add(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            if (v <= 0.0) return;
            if (v > 1.0) return; // 660P forma-safe: MicroSep locale max +/-1.00mm, mai 5mm.
            // Values within 1e-9 of an existing step are dropped, and the first one added is kept.
            if (steps.Any(x => Math.Abs(x - v) < 1e-9)) return;
            steps.Add(v);
        }
    }

    /// <summary>
    /// Beam search of up to 24 passes. It returns true only after a state is both validator-valid
    /// and inside the envelope, and that state's placements are copied into the caller's list. On
    /// every false return the caller's list is left untouched, and trace explains the stop reason
    /// together with the best state seen.
    /// </summary>
    private static bool TryGlobalDeepNestRelaxRepair660I(
        List<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider,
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
        if (placements == null || placements.Count == 0)
        {
            trace = "input-vuoto";
            return false;
        }

        var generated = 0;
        var evaluated = 0;
        var fullValid = 0;
        var timedOut = 0;
        var firstReject = "-";
        // The initial state starts with an empty moved-piece set, zero repairs and zero distance,
        // so its score carries no movement cost.
        var movedInitial = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ExternalRelaxRepairState660I incoming = BuildRelaxRepairState660I(
            ClonePlacements660E(placements),
            kernelValidator,
            boundsProvider,
            previewStopwatch660G,
            previewTimeboxMs660G,
            externalEnvelopeW,
            externalEnvelopeH,
            0,
            0.0,
            movedInitial,
            "initial");

        // If the timebox runs out during the initial validation, the search does not start.
        if (incoming.TimedOut)
        {
            trace = "initial-timebox:" + incoming.Problem;
            return false;
        }

        // An input that is already valid is copied back and reported with zero repairs.
        if (incoming.HardValid)
        {
            CopyPlacements660I(incoming.Placements, placements);
            repairCount = 0;
            trace = "already-hard-valid";
            return true;
        }

        var beam = new List<ExternalRelaxRepairState660I> { incoming };
        ExternalRelaxRepairState660I bestEver = incoming;

        for (int pass = 1; pass <= 24; pass++)
        {
            if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
            {
                trace = AppendTrace660C(trace,
                    $"timebox pass={pass},elapsed={previewStopwatch660G?.ElapsedMilliseconds ?? 0}ms,limit={previewTimeboxMs660G}ms," +
                    $"generated={generated},evaluated={evaluated},full={fullValid},best={FormatRelaxState660I(bestEver)}");
                return false;
            }

            var children = new List<ExternalRelaxRepairState660I>();
            // States are expanded in ascending score order, so a lower score is better.
            foreach (ExternalRelaxRepairState660I state in beam.OrderBy(s => s.Score))
            {
                if (state.HardValid)
                {
                    CopyPlacements660I(state.Placements, placements);
                    repairCount = state.RepairCount;
                    trace = $"full-valid-from-beam pass={pass},generated={generated},evaluated={evaluated},state={FormatRelaxState660I(state)}";
                    return true;
                }

                // A state whose problem text yields no pair cannot be expanded. Only the first
                // rejection reason of the whole search is kept for the trace.
                if (!TryExtractResidualPair660F(state.Problem, out string pairA, out string pairB))
                {
                    if (firstReject == "-") firstReject = "pair-non-rilevata:" + state.Problem;
                    continue;
                }

                int ia = FindPlacementIndexByPieceName660F(state.Placements, pairA);
                int ib = FindPlacementIndexByPieceName660F(state.Placements, pairB);
                if (ia < 0 || ib < 0)
                {
                    if (firstReject == "-") firstReject = $"pezzi-non-trovati:{pairA}/{pairB};residual={state.Problem}";
                    continue;
                }

                var candidateIndexes = CollectRelaxCandidateIndexes660I(state.Placements, ia, ib, boundsProvider);
                string firstMoveReject;
                // 144 is the maximum number of moves generated per expanded state.
                List<ExternalRelaxRepairMove660I> moves = BuildRelaxRepairMoves660I(
                    state.Placements,
                    candidateIndexes,
                    boundsProvider,
                    stripHeightMm,
                    externalEnvelopeW,
                    externalEnvelopeH,
                    144,
                    state.Problem,
                    ia,
                    ib,
                    out firstMoveReject);
                if (moves.Count == 0)
                {
                    if (firstReject == "-") firstReject = firstMoveReject;
                    continue;
                }

                foreach (ExternalRelaxRepairMove660I move in moves)
                {
                    // An expired timebox ends the moves of this state only. Later states break at
                    // once, and the next pass's check then returns false.
                    if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
                    {
                        timedOut++;
                        break;
                    }

                    generated++;
                    // Each child gets its own copy of the parent's moved names, so sibling
                    // children do not share one set.
                    var movedBase = new HashSet<string>(state.MovedPieceNames, StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrWhiteSpace(move.PieceName)) movedBase.Add(move.PieceName);
                    // The child's repair count rises by one and its moved distance accumulates the
                    // move length, and both feed its score.
                    ExternalRelaxRepairState660I child = BuildRelaxRepairState660I(
                        move.Placements,
                        kernelValidator,
                        boundsProvider,
                        previewStopwatch660G,
                        previewTimeboxMs660G,
                        externalEnvelopeW,
                        externalEnvelopeH,
                        state.RepairCount + 1,
                        state.MovedDistanceMm + move.MoveLengthMm,
                        movedBase,
                        $"p{pass}:{move.PieceName},dx={move.Dx:0.###},dy={move.Dy:0.###}");
                    evaluated++;

                    // Timed-out children are dropped before the best-state and validity checks, so
                    // they never enter the beam.
                    if (child.TimedOut)
                    {
                        timedOut++;
                        continue;
                    }

                    // bestEver is used only for trace output and does not steer the search.
                    if (child.Score < bestEver.Score) bestEver = child;
                    if (child.HardValid)
                    {
                        fullValid++;
                        CopyPlacements660I(child.Placements, placements);
                        repairCount = child.RepairCount;
                        trace = $"full-valid pass={pass},generated={generated},evaluated={evaluated}," +
                            $"moves={child.RepairCount},moved={string.Join("/", child.MovedPieceNames.OrderBy(x => x))}," +
                            $"distance={child.MovedDistanceMm:0.###},score={child.Score:0.###},trace={child.Trace}";
                        return true;
                    }

                    children.Add(child);
                }
            }

            if (children.Count == 0)
            {
                trace = $"no-children pass={pass},generated={generated},evaluated={evaluated},timeboxed-states={timedOut}," +
                    $"best={FormatRelaxState660I(bestEver)},first-reject={firstReject}";
                return false;
            }

            // Children are sorted by score and deduplicated by layout signature, keeping the
            // lowest-scoring one of each group, and at most six survive. Grouping keeps
            // first-appearance order, so the beam stays in ascending score order.
            beam = children
                .OrderBy(c => c.Score)
                .GroupBy(c => BuildRelaxSignature660I(c.Placements), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(72)
                .Take(6)
                .ToList();

            // beam[0] is this pass's lowest score because the ordering above survives grouping.
            ExternalRelaxRepairState660I bestPass = beam[0];
            if (bestPass.Score < bestEver.Score) bestEver = bestPass;
            trace = AppendTrace660C(trace,
                $"pass{pass}:beam={beam.Count},children={children.Count},generated={generated},evaluated={evaluated},best={FormatRelaxState660I(bestPass)}");
        }

        trace = AppendTrace660C(trace,
            $"failed-after-{24}:generated={generated},evaluated={evaluated},full={fullValid},timeboxed-states={timedOut},best={FormatRelaxState660I(bestEver)},first-reject={firstReject}");
        return false;
    }

    /// <summary>
    /// Builds one search state by running the timeboxed validator, measuring the layout envelope
    /// against the external limits and scoring the result. HardValid needs both a validator pass
    /// and an "ok" envelope status, compared case-insensitively. Problem becomes "-" whenever the
    /// validator passed, even if the envelope check failed.
    /// </summary>
    private static ExternalRelaxRepairState660I BuildRelaxRepairState660I(
        List<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider,
        Stopwatch previewStopwatch660G,
        int previewTimeboxMs660G,
        double externalEnvelopeW,
        double externalEnvelopeH,
        int repairCount,
        double movedDistanceMm,
        HashSet<string> movedPieceNames,
        string trace)
    {
        bool timedOut;
        bool hardValid = ValidateFastPhysical653FinalTimeboxed660G(
            placements,
            kernelValidator,
            previewStopwatch660G,
            previewTimeboxMs660G,
            out string problem,
            out timedOut);

        ComputePlacementEnvelope660E(placements, boundsProvider, out double envW, out double envH, out _, out _);
        string envelopeStatus = CheckTargetedRepairEnvelope660F(externalEnvelopeW, externalEnvelopeH, envW, envH, out double overW, out double overH);
        // The residual depth is derived from the validator's problem text and feeds the score, so
        // deeper clashes can rank worse.
        double residualDepthMm = ExtractResidualDepthMm660J(problem);
        double score = ScoreRelaxState660I(
            hardValid,
            timedOut,
            problem,
            envelopeStatus,
            externalEnvelopeW,
            externalEnvelopeH,
            envW,
            envH,
            overW,
            overH,
            repairCount,
            movedDistanceMm,
            movedPieceNames?.Count ?? 0,
            residualDepthMm);

        return new ExternalRelaxRepairState660I
        {
            Placements = placements,
            HardValid = hardValid && string.Equals(envelopeStatus, "ok", StringComparison.OrdinalIgnoreCase),
            TimedOut = timedOut,
            Problem = hardValid ? "-" : problem,
            EnvelopeStatus = envelopeStatus,
            EnvelopeWidthMm = envW,
            EnvelopeHeightMm = envH,
            Score = score,
            RepairCount = repairCount,
            MovedDistanceMm = movedDistanceMm,
            ResidualDepthMm = residualDepthMm,
            MovedPieceNames = movedPieceNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            Trace = trace
        };
    }

    private static List<int> CollectRelaxCandidateIndexes660I(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        int firstIndex,
        int secondIndex,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider)
    {
        var result = new List<int>();
        void AddIndex(int index)
        {
            if (index < 0 || index >= placements.Count) return;
            if (result.Contains(index)) return;
            result.Add(index);
        }

        AddIndex(firstIndex);
        AddIndex(secondIndex);

        WinRect rectA = boundsProvider(placements[firstIndex]);
        WinRect rectB = boundsProvider(placements[secondIndex]);
        // The pair box is the union of both boxes, or the non-empty one if only one is empty. If
        // both are empty, only the pair indexes are returned.
        WinRect pair = rectA.IsEmpty ? rectB : rectB.IsEmpty ? rectA : WinRect.Union(rectA, rectB);
        if (pair.IsEmpty) return result;

        // Inflate grows each side by 8 mm. Example: a 100×50 box at (0,0) becomes a 116×66 box at
        // (-8,-8).
        pair.Inflate(8.0, 8.0);
        var cands = new List<(int Index, double Score)>();
        var center = new WinPoint(pair.Left + pair.Width * 0.5, pair.Top + pair.Height * 0.5);
        for (int i = 0; i < placements.Count; i++)
        {
            if (i == firstIndex || i == secondIndex) continue;
            WinRect r = boundsProvider(placements[i]);
            if (r.IsEmpty) continue;
            // A piece counts as close when it touches the inflated pair box, or when one of its
            // edges lies within 4 mm of the facing edge of that box.
            bool close = pair.IntersectsWith(r)
                || Math.Abs(r.Left - pair.Right) <= 4.0
                || Math.Abs(r.Right - pair.Left) <= 4.0
                || Math.Abs(r.Top - pair.Bottom) <= 4.0
                || Math.Abs(r.Bottom - pair.Top) <= 4.0;
            if (!close) continue;
            var c = new WinPoint(r.Left + r.Width * 0.5, r.Top + r.Height * 0.5);
            // Manhattan distance between centres. Example: pair centre (50,25) and piece centre
            // (70,10) give a score of 20+15 = 35, and smaller scores are added first.
            double score = Math.Abs(c.X - center.X) + Math.Abs(c.Y - center.Y);
            cands.Add((i, score));
        }

        foreach (var item in cands.OrderBy(x => x.Score).Take(8))
            AddIndex(item.Index);

        return result;
    }

    /// <summary>
    /// For every candidate piece, step and direction, translates that one piece by the step along
    /// the unit direction and keeps the layout if the piece stays within the strip height and the
    /// whole layout stays in the envelope. The surviving moves are capped per piece and in total,
    /// and pair members come first.
    /// </summary>
    private static List<ExternalRelaxRepairMove660I> BuildRelaxRepairMoves660I(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        IReadOnlyList<int> candidateIndexes,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider,
        double stripHeightMm,
        double externalEnvelopeW,
        double externalEnvelopeH,
        int maxMoves,
        string problem,
        int firstPairIndex,
        int secondPairIndex,
        out string firstReject)
    {
        firstReject = "-";
        var moves = new List<ExternalRelaxRepairMove660I>();
        if (placements == null || candidateIndexes == null || candidateIndexes.Count == 0)
        {
            firstReject = "moves-input-vuoto";
            return moves;
        }

        double residualDepthMm = ExtractResidualDepthMm660J(problem);
        List<double> steps = BuildResidualGuidedSteps660J(residualDepthMm);
        WinPoint[] dirs = BuildResidualGuidedDirections660J(placements, boundsProvider, firstPairIndex, secondPairIndex);

        foreach (int idx in candidateIndexes.Distinct())
        {
            if (idx < 0 || idx >= placements.Count) continue;
            ExperimentalKernelPlacement current = placements[idx];
            if (current == null || current.Piece == null) continue;

            // Diagnostica 660J: senza guida sulla coppia corretta, prova sempre prima
            // l'allontanamento della coppia attuale, poi i pezzi vicini.
            bool isCurrentPairMember = idx == firstPairIndex || idx == secondPairIndex;

            foreach (double step in steps)
            {
                foreach (WinPoint d in dirs)
                {
                    // The direction is normalised so the step is the true move length. Example:
                    // d=(2,1) has length √5≈2.236, so a 0.5 mm step gives dx≈0.447 and dy≈0.224.
                    double len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                    if (len <= 0.0) continue;
                    double dx = d.X / len * step;
                    double dy = d.Y / len * step;
                    var newPlacement = new ExperimentalKernelPlacement
                    {
                        Piece = current.Piece,
                        OffsetX = current.OffsetX + dx,
                        OffsetY = current.OffsetY + dy,
                        RotationDeg = current.RotationDeg
                    };

                    WinRect b = boundsProvider(newPlacement);
                    // A 0.5 mm tolerance is allowed above and below the strip height, and empty
                    // bounds are rejected.
                    if (b.IsEmpty || b.Top < -0.5 || b.Bottom > stripHeightMm + 0.5)
                    {
                        if (firstReject == "-") firstReject = $"height-reject:{current.Piece.Name},dx={dx:0.###},dy={dy:0.###}";
                        continue;
                    }

                    // Each trial is a full layout with only this piece replaced, so the validator
                    // sees the whole sheet.
                    var trial = ClonePlacements660E(placements);
                    trial[idx] = newPlacement;
                    ComputePlacementEnvelope660E(trial, boundsProvider, out double envW, out double envH, out _, out _);
                    string env = CheckTargetedRepairEnvelope660F(
                        externalEnvelopeW,
                        externalEnvelopeH,
                        envW,
                        envH,
                        out _,
                        out _);

                    if (!string.Equals(env, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        if (firstReject == "-") firstReject = "env-reject:" + current.Piece.Name + ":" + env;
                        continue;
                    }

                    // Priority is 0 for pair members and 2 for neighbours, plus 0.01 times the
                    // direction rank and 0.001 times the step, so at equal base and rank shorter
                    // steps come first.
                    moves.Add(new ExternalRelaxRepairMove660I
                    {
                        Placements = trial,
                        PieceName = current.Piece.Name ?? ("idx" + idx),
                        Dx = dx,
                        Dy = dy,
                        Step = step,
                        MoveLengthMm = Math.Sqrt(dx * dx + dy * dy),
                        Priority = (isCurrentPairMember ? 0 : 2) + DirectionPriority660J(d) * 0.01 + step * 0.001
                    });
                }
            }
        }

        if (moves.Count == 0) return moves;

        // perPieceLimit is maxMoves divided by the number of distinct candidates, clamped to
        // 8..32. Example: 144/10 gives 14, 144/2 = 72 is clamped to 32, and 144/20 = 7 is raised
        // to 8.
        int perPieceLimit = Math.Max(8, Math.Min(32, maxMoves / Math.Max(1, candidateIndexes.Distinct().Count())));
        return moves
            .GroupBy(m => m.PieceName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g =>
            {
                int order = candidateIndexes
                    .Select((idx, ord) => new { idx, ord })
                    .Where(x => x.idx >= 0 && x.idx < placements.Count && string.Equals(placements[x.idx].Piece?.Name, g.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.ord)
                    .DefaultIfEmpty(999)
                    .Min();
                return order;
            })
            .SelectMany(g => g
                .OrderBy(m => m.Priority)
                .ThenBy(m => Math.Abs(m.Step - Math.Max(0.100, residualDepthMm + 0.050)))
                .ThenBy(m => Math.Abs(m.Dy))
                .ThenBy(m => m.Dx < 0.0 ? 0 : 1)
                .Take(perPieceLimit))
            .OrderBy(m => m.Priority)
            .ThenBy(m => Math.Abs(m.Step - Math.Max(0.100, residualDepthMm + 0.050)))
            .Take(Math.Max(1, maxMoves))
            .ToList();
    }

    /// <summary>
    /// Uses the same step scheme as the micro-separation list but reaches 10 mm and is sorted
    /// ascending. Example with residual 0.2: it adds 0.23, 0.26, 0.32 and 0.35, while 0.2*2+0.1 =
    /// 0.5 merges with the fixed 0.5.
    /// </summary>
    private static List<double> BuildResidualGuidedSteps660J(double residualDepthMm)
    {
        var steps = new List<double>();
        if (residualDepthMm > 0.0)
        {
            Add(residualDepthMm + 0.030);
            Add(residualDepthMm + 0.060);
            Add(residualDepthMm + 0.120);
            Add(residualDepthMm * 1.5 + 0.050);
            Add(residualDepthMm * 2.0 + 0.100);
        }
        foreach (double v in new[] { 0.050, 0.100, 0.150, 0.200, 0.250, 0.300, 0.400, 0.500, 0.750, 1.000, 1.500, 2.000, 3.000, 4.000, 5.000, 7.500, 10.000 })
            Add(v);
        return steps.OrderBy(x => x).ThenBy(x => x).ToList();
        void Add(double v)
        {
            // Non-finite and non-positive steps are skipped, and there is no upper cap here.
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            if (v <= 0.0) return;
            if (steps.Any(x => Math.Abs(x - v) < 1e-9)) return;
            steps.Add(v);
        }
    }

    /// <summary>
    /// Returns raw, unnormalised direction vectors: up to six taken from the pair's box centres,
    /// followed by sixteen fixed compass and knight-style vectors.
    /// </summary>
    private static WinPoint[] BuildResidualGuidedDirections660J(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider,
        int firstPairIndex,
        int secondPairIndex)
    {
        var dirs = new List<WinPoint>();

        if (placements != null
            && firstPairIndex >= 0 && firstPairIndex < placements.Count
            && secondPairIndex >= 0 && secondPairIndex < placements.Count)
        {
            WinRect b1 = boundsProvider(placements[firstPairIndex]);
            WinRect b2 = boundsProvider(placements[secondPairIndex]);
            if (!b1.IsEmpty && !b2.IsEmpty)
            {
                var c1 = new WinPoint(b1.Left + b1.Width * 0.5, b1.Top + b1.Height * 0.5);
                var c2 = new WinPoint(b2.Left + b2.Width * 0.5, b2.Top + b2.Height * 0.5);
                AddDir(new WinPoint(c1.X - c2.X, c1.Y - c2.Y));
                AddDir(new WinPoint(c2.X - c1.X, c2.Y - c1.Y));
                // The horizontal and vertical components let the pair separate along one axis.
                // Example: centres (10,20) and (40,20) give (-30,0) and (30,0) twice, and the
                // duplicates and zero vertical parts are dropped.
                AddDir(new WinPoint(c1.X - c2.X, 0));
                AddDir(new WinPoint(c2.X - c1.X, 0));
                AddDir(new WinPoint(0, c1.Y - c2.Y));
                AddDir(new WinPoint(0, c2.Y - c1.Y));
            }
        }

        foreach (WinPoint d in new[]
        {
            new WinPoint(1,0),new WinPoint(-1,0),new WinPoint(0,1),new WinPoint(0,-1),
            new WinPoint(1,1),new WinPoint(1,-1),new WinPoint(-1,1),new WinPoint(-1,-1),
            new WinPoint(2,1),new WinPoint(2,-1),new WinPoint(-2,1),new WinPoint(-2,-1),
            new WinPoint(1,2),new WinPoint(1,-2),new WinPoint(-1,2),new WinPoint(-1,-2)
        })
            AddDir(d);

        return dirs.ToArray();

        void AddDir(WinPoint d)
        {
            if (double.IsNaN(d.X) || double.IsNaN(d.Y) || double.IsInfinity(d.X) || double.IsInfinity(d.Y)) return;
            if (Math.Abs(d.X) < 1e-9 && Math.Abs(d.Y) < 1e-9) return;
            if (dirs.Any(x => Math.Abs(x.X - d.X) < 1e-9 && Math.Abs(x.Y - d.Y) < 1e-9)) return;
            dirs.Add(d);
        }
    }
}
