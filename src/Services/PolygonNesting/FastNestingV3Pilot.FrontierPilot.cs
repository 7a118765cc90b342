/*
 * Tries to shorten the occupied length of the best hard-valid layout in the summary by moving
 * pieces near its right edge further left, and reports the outcome and counters back into that
 * summary. Frontier pieces get candidate positions from cached NFP-lite offsets relative to up to
 * three anchor pieces, and each candidate records the incumbent pieces it collides with.
 * Candidates are then replayed one at a time, and afterwards in pairs with externally supplied
 * replay placements or other frontier candidates. The shortest kernel-valid layout among them is
 * kept. A final hard validation either accepts it or rolls back to the original length, all under
 * one stopwatch split into a generation deadline and a later replay deadline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// Pilota FastNesting v3.
/// </summary>
internal static partial class FastNestingV3Pilot
{
        /// <summary>
        /// Works on its own clones of the incumbent placements and never writes placements back;
        /// only the summary fields change, so callers read the result from the NfpLiteFrontier
        /// fields.
        /// </summary>
        private static void RunNfpLiteFrontierPilot(
            IReadOnlyList<PieceGroup> groups,
            IReadOnlyList<NfpLiteReplayCandidate> replayCandidates,
            Summary summary,
            double areaHeight,
            double gapMm,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult?> kernelValidator,
            double maximumMilliseconds,
            double generationMaximumMilliseconds,
            double frontierBandMm,
            int maximumFrontierPieces,
            int maximumSelectedCandidates,
            int maximumBlockersPerCandidate,
            int maximumSingleAttempts,
            int maximumPairAttempts)
        {
            // One stopwatch drives both deadlines and the final hard validation budget, and it is
            // read again in the finally block for the elapsed totals.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Floors the total budget at one second, then clamps the generation budget to
                // leave about 1.2 s for replay. For example, with 5000 ms the generation budget is
                // clamped into 250..3800 ms.
                maximumMilliseconds = Math.Max(1_000d, maximumMilliseconds);
                generationMaximumMilliseconds = Math.Clamp(generationMaximumMilliseconds, 250d, Math.Max(250d, maximumMilliseconds - 1_200d));
                // The frontier band is at least 100 mm wide, and the count limits are clamped into
                // small fixed ranges so that one call stays bounded.
                frontierBandMm = Math.Max(100d, frontierBandMm);
                maximumFrontierPieces = Math.Clamp(maximumFrontierPieces, 1, 24);
                maximumSelectedCandidates = Math.Clamp(maximumSelectedCandidates, 1, 96);
                maximumBlockersPerCandidate = Math.Clamp(maximumBlockersPerCandidate, 1, 12);
                maximumSingleAttempts = Math.Clamp(maximumSingleAttempts, 1, 256);
                maximumPairAttempts = Math.Clamp(maximumPairAttempts, 1, 512);
                summary.NfpLiteFrontierBandMm = frontierBandMm;
                double generationDeadline = generationMaximumMilliseconds;
                // Replay may run until 650 ms before the total budget, but always ends at least
                // 250 ms after generation stops. With 5000 ms total and 2000 ms generation, the
                // replay deadline is max(2250, 4350) = 4350 ms.
                double replayDeadline = Math.Max(generationDeadline + 250d, maximumMilliseconds - 650d);

                // Every early return below leaves a reason in NfpLiteFrontierProblem and leaves
                // the layout untouched.
                if (summary.BestHardValidPlacements.Count < 2)
                {
                    summary.NfpLiteFrontierProblem = "nessuna elite hard-valid completa";
                    return;
                }
                if (kernelValidator is null)
                {
                    summary.NfpLiteFrontierProblem = "kernel validator non disponibile";
                    return;
                }

                // The incumbent is the baseline that every single and pair trial starts from; its
                // index positions must stay stable because indexByPiece maps pieces to them.
                List<ExperimentalKernelPlacement> incumbent = summary.BestHardValidPlacements
                    .Select(p => ClonePlacement(p, 0, 0))
                    .ToList();
                Dictionary<IsoPiece, int> indexByPiece = new Dictionary<IsoPiece, int>();
                Dictionary<IsoPiece, Rect> boundsByPiece = new Dictionary<IsoPiece, Rect>();
                for (int i = 0; i < incumbent.Count; i++)
                {
                    indexByPiece[incumbent[i].Piece] = i;
                    // Each incumbent piece needs usable bounds. One empty rectangle aborts the
                    // whole pilot, because the frontier band and the envelope comparisons depend
                    // on every piece.
                    Rect bounds = boundsProvider(incumbent[i]);
                    if (bounds.IsEmpty)
                    {
                        summary.NfpLiteFrontierProblem = "bounds elite non calcolabili";
                        return;
                    }
                    boundsByPiece[incumbent[i].Piece] = bounds;
                }

                // The current layout length is the largest right edge of all pieces, and the gain
                // is measured against this value.
                double beforeLength = boundsByPiece.Values.Max(b => b.Right);
                summary.NfpLiteFrontierLengthBeforeMm = beforeLength;
                summary.NfpLiteFrontierLengthAfterMm = beforeLength;
                if (!double.IsFinite(beforeLength))
                {
                    summary.NfpLiteFrontierProblem = "envelope elite non calcolabile";
                    return;
                }

                // Frontier pieces are those whose right edge lies within the band of the current
                // length. For example, with a length of 3000 and a band of 100, that means right
                // edges of 2900 or more. The rightmost come first, and among equal right edges the
                // smaller bounding box wins.
                List<ExperimentalKernelPlacement> ordered = incumbent
                    .Where(p => boundsByPiece[p.Piece].Right >= beforeLength - frontierBandMm)
                    .OrderByDescending(p => boundsByPiece[p.Piece].Right)
                    .ThenBy(p => boundsByPiece[p.Piece].Width * boundsByPiece[p.Piece].Height)
                    .ToList();
                summary.NfpLiteFrontierPieces = ordered.Count;
                // NfpLiteFrontierPieces counts every piece in the band, but only the first
                // maximumFrontierPieces of them are processed.
                List<ExperimentalKernelPlacement> frontier = ordered.Take(maximumFrontierPieces).ToList();
                if (frontier.Count == 0)
                {
                    summary.NfpLiteFrontierProblem = "nessun pezzo di frontiera";
                    return;
                }

                // Throws if two groups share a piece; the catch block below turns that into a
                // rollback with the exception text.
                Dictionary<IsoPiece, PieceGroup> groupByPiece = groups.ToDictionary(g => g.Piece);
                HashSet<IsoPiece> frontierSet = new HashSet<IsoPiece>(frontier.Select(p => p.Piece));
                // The NFP-lite cache is keyed by string and shared by all frontier pieces and
                // anchors in this run. nfpStats is a scratch summary that only collects the
                // generator's counters.
                Dictionary<string, NfpLiteCacheEntry> cache = new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
                Summary nfpStats = new Summary();
                List<NfpLiteFrontierCandidate> candidates = new List<NfpLiteFrontierCandidate>();
                // seen holds placement keys across all frontier pieces, so the same piece at the
                // same quantized position becomes a candidate only once.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // Generation stops after twice the selection limit, which leaves the later
                // selection some choice. For example, with a limit of 96 up to 192 raw candidates
                // are kept.
                int generationTarget = Math.Max(maximumSelectedCandidates, maximumSelectedCandidates * 2);

                foreach (ExperimentalKernelPlacement frontierItem in frontier)
                {
                    if (stopwatch.Elapsed.TotalMilliseconds >= generationDeadline)
                    {
                        summary.NfpLiteFrontierGenerationTimedOut = true;
                        break;
                    }
                    if (candidates.Count >= generationTarget)
                        break;
                    // Pieces without a group or without a variant for their current rotation are
                    // skipped silently, because no offsets can be built for them.
                    if (!groupByPiece.TryGetValue(frontierItem.Piece, out PieceGroup? frontierPieceGroup))
                        continue;
                    VariantBox? frontierVariant = FindVariant(frontierPieceGroup, frontierItem.RotationDeg);
                    if (frontierVariant is null)
                        continue;
                    Rect currentBounds = boundsByPiece[frontierItem.Piece];
                    List<ExperimentalKernelPlacement> anchors = new List<ExperimentalKernelPlacement>();
                    HashSet<IsoPiece> anchorPieces = new HashSet<IsoPiece>();
                    // Collects distinct anchors other than the frontier piece itself. Null results
                    // and repeats are dropped, so the list holds at most four entries before
                    // trimming.
                    void AddAnchor(ExperimentalKernelPlacement? candidate)
                    {
                        if (candidate is null)
                            return;
                        if (ReferenceEquals(candidate.Piece, frontierItem.Piece) || anchorPieces.Contains(candidate.Piece))
                            return;
                        anchors.Add(candidate);
                        anchorPieces.Add(candidate.Piece);
                    }
                    // The anchor candidates are the piece with the lowest OffsetY, the one with
                    // the lowest OffsetX, the piece just before this one in incumbent order, and
                    // the piece that maximises right edge plus non-negative OffsetY.
                    AddAnchor(incumbent.Where(p => !ReferenceEquals(p.Piece, frontierItem.Piece)).OrderBy(p => p.OffsetY).FirstOrDefault());
                    AddAnchor(incumbent.Where(p => !ReferenceEquals(p.Piece, frontierItem.Piece)).OrderBy(p => p.OffsetX).FirstOrDefault());
                    if (indexByPiece[frontierItem.Piece] > 0)
                        AddAnchor(incumbent[indexByPiece[frontierItem.Piece] - 1]);
                    AddAnchor(incumbent.Where(p => !ReferenceEquals(p.Piece, frontierItem.Piece))
                        .OrderByDescending(p => boundsByPiece[p.Piece].Right + Math.Max(0d, p.OffsetY))
                        .FirstOrDefault());
                    // Only the first three anchors are kept, so the fourth rule contributes only
                    // when an earlier rule produced a duplicate or nothing.
                    anchors = anchors.Take(3).ToList();

                    // Maps a quantized position key to the best proposal found for it across all
                    // anchors of this frontier piece.
                    Dictionary<string, (ExperimentalKernelPlacement Placement, Rect Proposed, double Envelope)> unique =
                        new Dictionary<string, (ExperimentalKernelPlacement, Rect, double)>(StringComparer.Ordinal);
                    foreach (ExperimentalKernelPlacement anchor in anchors)
                    {
                        if (stopwatch.Elapsed.TotalMilliseconds >= generationDeadline)
                        {
                            summary.NfpLiteFrontierGenerationTimedOut = true;
                            break;
                        }
                        if (!groupByPiece.TryGetValue(anchor.Piece, out PieceGroup? anchorGroup))
                            continue;
                        VariantBox? anchorVariant = FindVariant(anchorGroup, anchor.RotationDeg);
                        if (anchorVariant is null)
                            continue;
                        summary.NfpLiteFrontierAnchors++;
                        // The generator's offset counter is sampled before and after the call, so
                        // that only offsets actually built in this call are added to the frontier
                        // count. A cache hit adds zero.
                        int beforeGenerated = nfpStats.NfpLiteGeneratedOffsets;
                        NfpLiteCacheEntry entry = GetOrBuildNfpLiteEntry(anchorVariant, frontierVariant, gapMm, cache, nfpStats);
                        summary.NfpLiteFrontierGeneratedOffsets += Math.Max(0, nfpStats.NfpLiteGeneratedOffsets - beforeGenerated);
                        // The relative offsets are added to the anchor's own offset, so every
                        // proposal keeps the frontier piece's current rotation.
                        foreach (Point offset in entry.RelativeOffsets)
                        {
                            if (stopwatch.Elapsed.TotalMilliseconds >= generationDeadline)
                            {
                                summary.NfpLiteFrontierGenerationTimedOut = true;
                                break;
                            }
                            ExperimentalKernelPlacement proposal = new ExperimentalKernelPlacement
                            {
                                Piece = frontierItem.Piece,
                                OffsetX = anchor.OffsetX + offset.X,
                                OffsetY = anchor.OffsetY + offset.Y,
                                RotationDeg = frontierItem.RotationDeg
                            };
                            Rect proposedBounds = boundsProvider(proposal);
                            if (proposedBounds.IsEmpty)
                                continue;
                            // Rejects proposals that leave the sheet by more than a 0.25 mm
                            // tolerance on the left, top or bottom, and proposals that do not pull
                            // the piece's right edge at least 0.05 mm left of where it is now.
                            if (proposedBounds.Left < -0.250001 || proposedBounds.Top < -0.250001 ||
                                proposedBounds.Bottom > areaHeight + 0.250001 || proposedBounds.Right >= currentBounds.Right - 0.05)
                                continue;
                            // The projected envelope is the layout length if only this piece
                            // moved: the largest right edge among all other pieces, or the
                            // proposal's right edge if that is larger.
                            double otherEnvelope = 0d;
                            foreach (KeyValuePair<IsoPiece, Rect> pair in boundsByPiece)
                                if (!ReferenceEquals(pair.Key, frontierItem.Piece))
                                    otherEnvelope = Math.Max(otherEnvelope, pair.Value.Right);
                            double projectedEnvelope = Math.Max(otherEnvelope, proposedBounds.Right);
                            // Positions are rounded to CoordinateQuantumMm steps, so
                            // near-identical offsets coming from different anchors collapse into
                            // one key.
                            string key = (frontierItem.Piece.Name ?? "-") + ":" + Math.Round(proposal.OffsetX / CoordinateQuantumMm) + ":" + Math.Round(proposal.OffsetY / CoordinateQuantumMm);
                            // Replaces an existing entry only when the new envelope is at least
                            // 0.001 mm better. On ties the first proposal found stays.
                            if (!unique.TryGetValue(key, out var old) || projectedEnvelope < old.Envelope - 0.001)
                                unique[key] = (proposal, proposedBounds, projectedEnvelope);
                        }
                    }

                    // At most four proposals per frontier piece go on to blocker analysis: the
                    // lowest projected envelope first, then the smallest right edge, then the
                    // smallest left edge.
                    foreach ((ExperimentalKernelPlacement proposal, Rect proposedBounds, double projectedEnvelope) in unique.Values
                        .OrderBy(p => p.Envelope)
                        .ThenBy(p => p.Proposed.Right)
                        .ThenBy(p => p.Proposed.Left)
                        .Take(4))
                    {
                        if (stopwatch.Elapsed.TotalMilliseconds >= generationDeadline)
                        {
                            summary.NfpLiteFrontierGenerationTimedOut = true;
                            break;
                        }
                        if (candidates.Count >= generationTarget)
                            break;
                        List<IsoPiece> blockers = new List<IsoPiece>();
                        Rect expandedProposed = proposedBounds;
                        // Pieces count as near the proposal if their bounds meet the proposal
                        // grown by the gap plus 0.25 mm on each side. With a 2 mm gap that is 2.25
                        // mm per side.
                        expandedProposed.Inflate(Math.Max(0.25, gapMm + 0.25), Math.Max(0.25, gapMm + 0.25));
                        foreach (ExperimentalKernelPlacement other in incumbent)
                        {
                            if (ReferenceEquals(other.Piece, frontierItem.Piece))
                                continue;
                            if (!expandedProposed.IntersectsWith(boundsByPiece[other.Piece]))
                                continue;
                            // Only nearby pieces are validated pairwise against the proposal. Each
                            // invalid pair is recorded as a blocker, up to the per-candidate
                            // limit, and a candidate with no blockers is one that fits next to its
                            // neighbours.
                            ExperimentalKernelValidationResult? pairValidation = kernelValidator(proposal, new[] { other });
                            if (pairValidation.IsInvalid)
                            {
                                blockers.Add(other.Piece);
                                if (blockers.Count >= maximumBlockersPerCandidate)
                                    break;
                            }
                        }
                        string uniqueKey = (frontierItem.Piece.Name ?? "-") + ":" + Math.Round(proposal.OffsetX / CoordinateQuantumMm) + ":" + Math.Round(proposal.OffsetY / CoordinateQuantumMm);
                        // Blockers are computed before this check, so a proposal already produced
                        // for another frontier item is dropped here, after that work has been
                        // done.
                        if (!seen.Add(uniqueKey))
                            continue;
                        candidates.Add(new NfpLiteFrontierCandidate
                        {
                            Placement = ClonePlacement(proposal, 0, 0),
                            CurrentBounds = currentBounds,
                            ProposedBounds = proposedBounds,
                            ProjectedEnvelopeMm = projectedEnvelope,
                            Blockers = blockers
                        });
                        summary.NfpLiteFrontierBlockerLinks += blockers.Count;
                    }
                }

                summary.NfpLiteFrontierGenerationMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                summary.NfpLiteFrontierRawCandidates = candidates.Count;
                // Ranks candidates by projected envelope, then by the larger leftward move of the
                // right edge, then by fewer blockers.
                List<NfpLiteFrontierCandidate> selected = candidates
                    .OrderBy(c => c.ProjectedEnvelopeMm)
                    .ThenByDescending(c => c.CurrentBounds.Right - c.ProposedBounds.Right)
                    .ThenBy(c => c.Blockers.Count)
                    .ToList();

                // Preserva commit pratici. Senza diversificazione, un solo pezzo che poteva
                // arretrare verso piu' sale occupava tutte le replay slots e impediva vie
                // indipendenti. I duplicati e il timeout restano tutti controllati a valle.
                List<NfpLiteFrontierCandidate> diversified = new List<NfpLiteFrontierCandidate>();
                HashSet<string> diversifiedSeen = new HashSet<string>(StringComparer.Ordinal);
                // GroupBy keeps the order in which each piece first appears, so the first pass
                // takes the best-ranked candidate of each piece before any piece gets a second
                // slot.
                foreach (IGrouping<IsoPiece, NfpLiteFrontierCandidate> pieceGroup in selected
                    .GroupBy(c => c.Placement.Piece))
                {
                    NfpLiteFrontierCandidate first = pieceGroup.First();
                    string key = BuildFrontierCandidateKey(first.Placement);
                    if (diversifiedSeen.Add(key))
                        diversified.Add(first);
                    if (diversified.Count >= maximumSelectedCandidates)
                        break;
                }
                // Any slots still free are filled in rank order from all candidates, skipping keys
                // already taken.
                if (diversified.Count < maximumSelectedCandidates)
                {
                    foreach (NfpLiteFrontierCandidate candidate in selected)
                    {
                        string key = BuildFrontierCandidateKey(candidate.Placement);
                        if (diversifiedSeen.Add(key))
                            diversified.Add(candidate);
                        if (diversified.Count >= maximumSelectedCandidates)
                            break;
                    }
                }
                selected = diversified;
                summary.NfpLiteFrontierSelectedCandidates = selected.Count;
                summary.NfpLiteFrontierCandidates = selected.Count;
                // Finding nothing is reported as hard-valid with no gain, because the incumbent
                // stays unchanged.
                if (selected.Count == 0)
                {
                    summary.NfpLiteFrontierHardValid = true;
                    summary.NfpLiteFrontierProblem = "nessun candidato di frontiera migliorativo";
                    return;
                }

                double replayStarted = stopwatch.Elapsed.TotalMilliseconds;
                List<ExperimentalKernelPlacement> bestPlacements = incumbent.Select(p => ClonePlacement(p, 0, 0)).ToList();
                double bestLength = beforeLength;
                // bestGroupSize stays 0 while no trial beats the baseline, and that lets the final
                // hard validation be skipped.
                int bestGroupSize = 0;

                // Single replay puts each selected candidate into a fresh copy of the incumbent,
                // with all other pieces at their original positions.
                foreach (NfpLiteFrontierCandidate candidate in selected)
                {
                    if (summary.NfpLiteFrontierSingleAttempted >= maximumSingleAttempts)
                        break;
                    if (stopwatch.Elapsed.TotalMilliseconds >= replayDeadline)
                    {
                        summary.NfpLiteFrontierReplayTimedOut = true;
                        break;
                    }
                    if (!indexByPiece.TryGetValue(candidate.Placement.Piece, out int changedIndex))
                        continue;
                    summary.NfpLiteFrontierSingleAttempted++;
                    List<ExperimentalKernelPlacement> placements = incumbent.Select(p => ClonePlacement(p, 0, 0)).ToList();
                    placements[changedIndex] = ClonePlacement(candidate.Placement, 0, 0);
                    List<ExperimentalKernelPlacement> othersForCandidate = placements.Where((_, i) => i != changedIndex).ToList();
                    // Only the moved piece is validated against all the others. Sheet bounds were
                    // already checked when the candidate was generated.
                    ExperimentalKernelValidationResult? candidateValidation = kernelValidator(placements[changedIndex], othersForCandidate);
                    if (candidateValidation.IsInvalid)
                        continue;

                    double proposedLength = ComputePlacementEnvelopeMm(placements, boundsProvider);
                    // A trial counts as a commit only if it shortens the original length by more
                    // than 0.05 mm, and it becomes the best only if it also beats the current best
                    // by more than 0.05 mm.
                    if (!double.IsFinite(proposedLength) || proposedLength >= beforeLength - 0.05)
                        continue;
                    summary.NfpLiteFrontierSingleCommitted++;
                    if (proposedLength < bestLength - 0.05)
                    {
                        bestLength = proposedLength;
                        bestPlacements = placements;
                        bestGroupSize = 1;
                    }
                }

                // Replay pair scoped: il primo candidato deve trovare spazio anche grazie a
                // un blocco gia' presente tra i candidati selezionati. La prova resta finale.
                List<NfpLiteReplayCandidate> pairUsable = new List<NfpLiteReplayCandidate>();
                HashSet<string> pairSeen = new HashSet<string>(StringComparer.Ordinal);
                // Filters the external replay placements with the same rules as generation: the
                // piece must be in the incumbent, its bounds must be non-empty and inside the
                // sheet tolerance, it must move left by at least 0.05 mm, and no key may repeat.
                foreach (NfpLiteReplayCandidate rep in replayCandidates)
                {
                    if (!indexByPiece.ContainsKey(rep.Placement.Piece))
                        continue;
                    Rect replayBeforeBounds = boundsByPiece[rep.Placement.Piece];
                    Rect replayAfterBounds = boundsProvider(rep.Placement);
                    if (replayAfterBounds.IsEmpty)
                        continue;
                    if (replayAfterBounds.Left < -0.250001 || replayAfterBounds.Top < -0.250001 ||
                        replayAfterBounds.Bottom > areaHeight + 0.250001 || replayAfterBounds.Right >= replayBeforeBounds.Right - 0.05)
                        continue;
                    string pairKey = BuildFrontierCandidateKey(rep.Placement);
                    if (!pairSeen.Add(pairKey))
                        continue;
                    pairUsable.Add(rep);
                }
                // Candidates that have blockers are tried first as the anchor of a pair, then
                // those with a lower envelope, then those whose piece currently reaches furthest
                // right.
                foreach (NfpLiteFrontierCandidate anchorCandidate in selected
                    .OrderByDescending(c => c.Blockers.Count > 0)
                    .ThenBy(c => c.ProjectedEnvelopeMm)
                    .ThenByDescending(c => c.CurrentBounds.Right))
                {
                    if (summary.NfpLiteFrontierPairAttempted >= maximumPairAttempts)
                        break;
                    if (stopwatch.Elapsed.TotalMilliseconds >= replayDeadline)
                    {
                        summary.NfpLiteFrontierReplayTimedOut = true;
                        break;
                    }
                    // A partner is either a usable replay placement of one of this candidate's
                    // blockers or the selected placement of another frontier piece.
                    List<ExperimentalKernelPlacement> boxes = new List<ExperimentalKernelPlacement>();
                    foreach (NfpLiteReplayCandidate replay in pairUsable)
                        if (!ReferenceEquals(replay.Placement.Piece, anchorCandidate.Placement.Piece) && anchorCandidate.Blockers.Contains(replay.Placement.Piece))
                            boxes.Add(replay.Placement);
                    foreach (NfpLiteFrontierCandidate frontierCandidate in selected)
                        if (!ReferenceEquals(frontierCandidate.Placement.Piece, anchorCandidate.Placement.Piece) && frontierSet.Contains(frontierCandidate.Placement.Piece))
                            boxes.Add(frontierCandidate.Placement);

                    // Prevents the same anchor-to-partner pair from being tried twice within this
                    // anchor's loop. The key combines the anchor piece name with the partner's
                    // candidate key.
                    HashSet<string> localPairKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (ExperimentalKernelPlacement box in boxes)
                    {
                        if (summary.NfpLiteFrontierPairAttempted >= maximumPairAttempts)
                            break;
                        if (stopwatch.Elapsed.TotalMilliseconds >= replayDeadline)
                        {
                            summary.NfpLiteFrontierReplayTimedOut = true;
                            break;
                        }
                        if (!indexByPiece.TryGetValue(anchorCandidate.Placement.Piece, out int firstIndex))
                            continue;
                        if (!indexByPiece.TryGetValue(box.Piece, out int secondIndex) || firstIndex == secondIndex)
                            continue;
                        // The attempt limit and the deadline are checked for every partner,
                        // because the pair loop is where the trial count grows fastest.
                        string localKey = (anchorCandidate.Placement.Piece.Name ?? "-") + ">" + BuildFrontierCandidateKey(box);
                        if (!localPairKeys.Add(localKey))
                            continue;
                        summary.NfpLiteFrontierPairAttempted++;

                        // Both pieces move together in a fresh copy of the incumbent. Each moved
                        // piece is validated against all the others, including the other moved
                        // piece, and either failure discards the pair.
                        List<ExperimentalKernelPlacement> placements = incumbent.Select(p => ClonePlacement(p, 0, 0)).ToList();
                        placements[firstIndex] = ClonePlacement(anchorCandidate.Placement, 0, 0);
                        placements[secondIndex] = ClonePlacement(box, 0, 0);
                        List<ExperimentalKernelPlacement> othersForFirst = placements.Where((_, i) => i != firstIndex).ToList();
                        if (kernelValidator(placements[firstIndex], othersForFirst).IsInvalid)
                            continue;
                        List<ExperimentalKernelPlacement> othersForSecond = placements.Where((_, i) => i != secondIndex).ToList();
                        if (kernelValidator(placements[secondIndex], othersForSecond).IsInvalid)
                            continue;
                        // Pairs use the same 0.05 mm thresholds as single trials, so a pair
                        // replaces a single best only when it is strictly shorter by that margin.
                        double proposedLength = ComputePlacementEnvelopeMm(placements, boundsProvider);
                        if (!double.IsFinite(proposedLength) || proposedLength >= beforeLength - 0.05)
                            continue;
                        summary.NfpLiteFrontierPairCommitted++;
                        if (proposedLength < bestLength - 0.05)
                        {
                            bestLength = proposedLength;
                            bestPlacements = placements;
                            bestGroupSize = 2;
                        }
                    }
                }
                summary.NfpLiteFrontierReplayMilliseconds = Math.Max(0d, stopwatch.Elapsed.TotalMilliseconds - replayStarted);

                bool finalValid;
                bool finalTimedOut = false;
                // When no trial improved the layout, the unchanged incumbent is accepted without
                // another hard validation.
                if (bestGroupSize == 0)
                    finalValid = true;
                else
                    finalValid = HardValidatePlacements(bestPlacements, areaHeight, boundsProvider, kernelValidator, stopwatch, maximumMilliseconds, out finalTimedOut);
                if (finalTimedOut)
                    summary.NfpLiteFrontierReplayTimedOut = true;

                // On failure or timeout the reported length returns to the original value and the
                // gain to zero. A problem text already written earlier is kept.
                if (!finalValid)
                {
                    summary.NfpLiteFrontierRolledBack = true;
                    summary.NfpLiteFrontierHardValid = false;
                    summary.NfpLiteFrontierLengthAfterMm = beforeLength;
                    summary.NfpLiteFrontierGainMm = 0d;
                    if (string.IsNullOrWhiteSpace(summary.NfpLiteFrontierProblem))
                        summary.NfpLiteFrontierProblem = finalTimedOut ? "validazione hard finale interrotta dal timeout" : "validazione hard finale fallita";
                    return;
                }

                summary.NfpLiteFrontierHardValid = true;
                summary.NfpLiteFrontierBestGroupSize = bestGroupSize;
                summary.NfpLiteFrontierLengthAfterMm = bestLength;
                // The gain is the original length minus the best length found. For example, 3000
                // mm reduced to 2940 mm reports 60 mm.
                summary.NfpLiteFrontierGainMm = Math.Max(0d, beforeLength - bestLength);
                summary.NfpLiteFrontierTimedOut = summary.NfpLiteFrontierGenerationTimedOut || summary.NfpLiteFrontierReplayTimedOut;
            }
            catch (Exception ex)
            {
                // Any exception is reported as a rollback with its type and message, and the
                // layout length is reset to the original value.
                summary.NfpLiteFrontierRolledBack = true;
                summary.NfpLiteFrontierHardValid = false;
                summary.NfpLiteFrontierLengthAfterMm = summary.NfpLiteFrontierLengthBeforeMm;
                summary.NfpLiteFrontierGainMm = 0d;
                summary.NfpLiteFrontierProblem = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                stopwatch.Stop();
                // If the pilot returned or failed before generation finished, the generation time
                // falls back to the total elapsed time.
                if (summary.NfpLiteFrontierGenerationMilliseconds <= 0d)
                    summary.NfpLiteFrontierGenerationMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                summary.NfpLiteFrontierElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
                // The combined timeout flag is recomputed here so that early returns and
                // exceptions also report timeouts that occurred during generation or replay.
                summary.NfpLiteFrontierTimedOut = summary.NfpLiteFrontierTimedOut || summary.NfpLiteFrontierGenerationTimedOut || summary.NfpLiteFrontierReplayTimedOut;
            }
        }
}
