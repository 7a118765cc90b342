/*
 * Searches the best hard-valid layout for pieces that could sit further left, then tries to apply
 * those moves and checks the result. RunNfpLiteCachePilot pairs each piece after the first with up
 * to three earlier anchor pieces and takes cached relative offsets for each variant pair. It
 * places the piece at those offsets around its anchor and keeps kernel-valid poses that shrink the
 * right envelope as replay candidates with their local gain. RunNfpLiteTransactionalReplay commits
 * at most one candidate per piece, best gain first, then hard-validates the whole layout and
 * reports the gain or a rollback. Both write counters, problems and elapsed time into the shared
 * Summary and turn exceptions into a problem string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting
{
    internal static partial class FastNestingV3Pilot
    {
        /// <summary>
        /// Builds replay candidates from summary.BestHardValidPlacements within three budgets:
        /// time, pair requests and kernel checks. Running out of time or kernel checks stops the
        /// search and marks the summary as timed out. The pair-request cap only limits how many
        /// requests are built. The list is returned even after an exception, holding whatever was
        /// found before it.
        /// </summary>
        private static List<NfpLiteReplayCandidate> RunNfpLiteCachePilot(
            IReadOnlyList<PieceGroup> groups,
            Summary summary,
            double areaHeight,
            double gapMm,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            double maximumMilliseconds,
            int maximumPairRequests,
            int maximumKernelChecks)
        {
            List<NfpLiteReplayCandidate> candidates = new List<NfpLiteReplayCandidate>();
            // Dedup keys of candidates already emitted, so the same pose reached through different
            // anchors or requests is returned once.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // With fewer than two placements no piece has an earlier neighbour to pair with,
                // so there is nothing to search.
                if (summary.BestHardValidPlacements.Count < 2)
                {
                    summary.NfpLiteProblem = "nessuna elite hard-valid completa";
                    return candidates;
                }

                // Every candidate pose must pass the kernel check, so without a validator none
                // could be accepted.
                if (kernelValidator == null)
                {
                    summary.NfpLiteProblem = "kernel validator non disponibile";
                    return candidates;
                }

                // Budgets are forced into working ranges. For example, a 50 ms budget becomes 100
                // ms, a pair-request cap of 0 becomes 1 and a cap of 1000 becomes 256; kernel
                // checks are held between 1 and 512.
                maximumMilliseconds = Math.Max(100, maximumMilliseconds);
                maximumPairRequests = Math.Clamp(maximumPairRequests, 1, 256);
                maximumKernelChecks = Math.Clamp(maximumKernelChecks, 1, 512);

                // ToDictionary throws on a repeated piece; that exception is caught below and
                // recorded as the problem.
                Dictionary<IsoPiece, PieceGroup> groupByPiece = groups.ToDictionary(g => g.Piece);
                // Working list of the elite layout in its stored order; that order decides which
                // pieces form the prefix of each candidate.
                List<ExperimentalKernelPlacement> prefix =
                    summary.BestHardValidPlacements
                        .Select(p => ClonePlacement(p, 0, 0))
                        .ToList();

                // Pieces whose bounds come back empty are left out here. They are skipped as
                // candidates, ignored for prefix right edges and never chosen as rightmost or
                // leftmost anchor, though one can still be the last-prefix anchor.
                Dictionary<IsoPiece, Rect> boundsByPiece = new Dictionary<IsoPiece, Rect>();
                foreach (ExperimentalKernelPlacement placement in prefix)
                {
                    Rect bounds = boundsProvider(placement);
                    if (!bounds.IsEmpty)
                    {
                        boundsByPiece[placement.Piece] = bounds;
                    }
                }

                List<NfpLitePairRequest> requests = new List<NfpLitePairRequest>();
                // Index 0 is skipped because each candidate is paired only with pieces placed
                // before it. Building stops once the request cap is reached, possibly partway
                // through one candidate's anchors.
                for (int candidateIndex = 1;
                    candidateIndex < prefix.Count && requests.Count < maximumPairRequests;
                    candidateIndex++)
                {
                    ExperimentalKernelPlacement candidate = prefix[candidateIndex];
                    if (!groupByPiece.TryGetValue(candidate.Piece, out PieceGroup candidateGroup) ||
                        !boundsByPiece.TryGetValue(candidate.Piece, out Rect candidateBounds))
                    {
                        continue;
                    }

                    // A piece with no variant for its rotation is skipped, since offsets are
                    // looked up per variant pair.
                    VariantBox candidateVariant = FindVariant(candidateGroup, candidate.RotationDeg);
                    if (candidateVariant == null)
                    {
                        continue;
                    }

                    // New list of the pieces before the candidate; this is the context the moved
                    // candidate is later kernel-checked against.
                    List<ExperimentalKernelPlacement> candidatePrefix =
                        prefix
                            .Take(candidateIndex)
                            .Select(p => ClonePlacement(p, 0, 0))
                            .ToList();

                    if (candidatePrefix.Count == 0)
                    {
                        continue;
                    }

                    // Rightmost edge among prefix pieces with known bounds, starting from 0. A
                    // move of the candidate can lower the envelope to this value but never below
                    // it.
                    double candidatePrefixRightMm = 0;
                    foreach (ExperimentalKernelPlacement prefixPlacement in candidatePrefix)
                    {
                        if (boundsByPiece.TryGetValue(prefixPlacement.Piece, out Rect prefixBounds))
                        {
                            candidatePrefixRightMm = Math.Max(candidatePrefixRightMm, prefixBounds.Right);
                        }
                    }

                    // The current envelope the candidate must beat; for example, prefix right 480
                    // and candidate right 500 give 500.
                    double baselineEnvelopeMm = Math.Max(candidatePrefixRightMm, candidateBounds.Right);
                    List<ExperimentalKernelPlacement> anchors = new List<ExperimentalKernelPlacement>();
                    HashSet<IsoPiece> anchorSeen = new HashSet<IsoPiece>();

                    // Skips null anchors and pieces already chosen, so a piece that is both the
                    // last and the rightmost yields one request, not two.
                    void AddAnchor(ExperimentalKernelPlacement anchor)
                    {
                        if (anchor == null || !anchorSeen.Add(anchor.Piece))
                        {
                            return;
                        }

                        anchors.Add(anchor);
                    }

                    // Up to three anchors are chosen: the piece placed just before the candidate,
                    // the prefix piece reaching furthest right and the one starting furthest left.
                    // LINQ ordering is stable, so ties keep prefix order.
                    AddAnchor(candidatePrefix[candidatePrefix.Count - 1]);
                    AddAnchor(candidatePrefix
                        .Where(p => boundsByPiece.ContainsKey(p.Piece))
                        .OrderByDescending(p => boundsByPiece[p.Piece].Right)
                        .FirstOrDefault());
                    AddAnchor(candidatePrefix
                        .Where(p => boundsByPiece.ContainsKey(p.Piece))
                        .OrderBy(p => boundsByPiece[p.Piece].Left)
                        .FirstOrDefault());

                    foreach (ExperimentalKernelPlacement anchor in anchors)
                    {
                        if (requests.Count >= maximumPairRequests)
                        {
                            break;
                        }

                        if (!groupByPiece.TryGetValue(anchor.Piece, out PieceGroup anchorGroup))
                        {
                            continue;
                        }

                        VariantBox anchorVariant = FindVariant(anchorGroup, anchor.RotationDeg);
                        if (anchorVariant == null)
                        {
                            continue;
                        }

                        // Each request carries its prefix and both envelope figures, so the
                        // evaluation loop needs no further lookups.
                        requests.Add(new NfpLitePairRequest
                        {
                            Anchor = ClonePlacement(anchor, 0, 0),
                            AnchorVariant = anchorVariant,
                            Candidate = ClonePlacement(candidate, 0, 0),
                            CandidateVariant = candidateVariant,
                            Prefix = candidatePrefix,
                            PrefixRightMm = candidatePrefixRightMm,
                            BaselineEnvelopeMm = baselineEnvelopeMm
                        });
                    }
                }

                // Every candidate was skipped for a missing group, bounds or variant, so nothing
                // can be evaluated.
                if (requests.Count == 0)
                {
                    summary.NfpLiteProblem = "nessuna coppia elite utilizzabile";
                    return candidates;
                }

                // Shared across all requests and handed to GetOrBuildNfpLiteEntry with each
                // variant pair and the gap; its final count is reported as NfpLiteCacheEntries.
                Dictionary<string, NfpLiteCacheEntry> cache =
                    new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
                // Best local gain per candidate piece, used only for the summary totals; a piece
                // with several improving poses counts once, at its largest gain.
                Dictionary<IsoPiece, double> improvementByPiece =
                    new Dictionary<IsoPiece, double>();

                foreach (NfpLitePairRequest request in requests)
                {
                    // Time is checked before each request, inside the offset loop and before each
                    // kernel check, so an overrun stops work at the next of those points.
                    if (stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                    {
                        summary.NfpLiteTimedOut = true;
                        break;
                    }

                    // Counts requests started, whether or not their cache entry already existed.
                    summary.NfpLitePairRequests++;
                    GetOrBuildNfpLiteEntry(
                        request.AnchorVariant,
                        request.CandidateVariant,
                        gapMm,
                        cache,
                        summary);
                    // RelativeOffsets are added to the anchor's elite offsets to give absolute
                    // poses for the candidate.
                    NfpLiteCacheEntry cacheEntry = GetOrBuildNfpLiteEntry(
                        request.AnchorVariant,
                        request.CandidateVariant,
                        gapMm,
                        cache,
                        summary);
                    // Best pose per quantized position: offsets that round to the same multiple of
                    // CoordinateQuantumMm share a key, and the one with the smaller envelope wins.
                    Dictionary<string, (ExperimentalKernelPlacement Placement, Rect Bounds, double EnvelopeMm)> bestByPose =
                        new Dictionary<string, (ExperimentalKernelPlacement, Rect, double)>(StringComparer.Ordinal);

                    foreach (Point offset in cacheEntry.RelativeOffsets)
                    {
                        if (stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                        {
                            summary.NfpLiteTimedOut = true;
                            break;
                        }

                        // The candidate keeps its own rotation; only its position changes,
                        // relative to where the anchor sits in the elite layout.
                        ExperimentalKernelPlacement transformed =
                            new ExperimentalKernelPlacement
                            {
                                Piece = request.Candidate.Piece,
                                OffsetX = request.Anchor.OffsetX + offset.X,
                                OffsetY = request.Anchor.OffsetY + offset.Y,
                                RotationDeg = request.Candidate.RotationDeg
                            };

                        Rect transformedBounds = boundsProvider(transformed);
                        if (transformedBounds.IsEmpty)
                        {
                            continue;
                        }

                        // Poses sticking out past the left edge, above the top or below the area
                        // height (each beyond Epsilon) are dropped. The right side stays open
                        // because that is the length being shortened.
                        if (transformedBounds.Left < -Epsilon ||
                            transformedBounds.Top < -Epsilon ||
                            transformedBounds.Bottom > areaHeight + Epsilon)
                        {
                            continue;
                        }

                        // The envelope after the move is bounded below by the prefix. For example,
                        // prefix right 480, baseline 500 and moved right 470 give 480, which is
                        // under 499.95 and is kept.
                        double envelopeMm = Math.Max(request.PrefixRightMm, transformedBounds.Right);
                        // A move must cut at least 0.05 mm off the baseline, so ties and tiny
                        // gains are dropped before any kernel call.
                        if (envelopeMm >= request.BaselineEnvelopeMm - 0.05)
                        {
                            continue;
                        }

                        // Rotation is not part of this key because every pose in one request uses
                        // the candidate's rotation.
                        string pose = $"{Math.Round(transformed.OffsetX / CoordinateQuantumMm)}:{Math.Round(transformed.OffsetY / CoordinateQuantumMm)}";
                        if (!bestByPose.TryGetValue(pose, out var existing) ||
                            envelopeMm < existing.EnvelopeMm)
                        {
                            bestByPose[pose] = (transformed, transformedBounds, envelopeMm);
                        }
                    }

                    // Only the three smallest envelopes per request go to the kernel, with ties
                    // broken by the leftmost bounds. This keeps kernel calls to three or fewer per
                    // request.
                    foreach (var pose in bestByPose.Values
                                 .OrderBy(p => p.EnvelopeMm)
                                 .ThenBy(p => p.Bounds.Left)
                                 .Take(3))
                    {
                        // Reaching the kernel-check cap is reported the same way as running out of
                        // time.
                        if (summary.NfpLiteKernelChecks >= maximumKernelChecks ||
                            stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                        {
                            summary.NfpLiteTimedOut = true;
                            break;
                        }

                        summary.NfpLiteCandidatePoses++;
                        summary.NfpLiteKernelChecks++;
                        // The pose is checked only against the pieces before the candidate; the
                        // full layout is checked during replay.
                        ExperimentalKernelValidationResult kernel = kernelValidator(pose.Placement, request.Prefix);
                        if (kernel.IsInvalid)
                        {
                            continue;
                        }

                        summary.NfpLiteKernelValid++;
                        // Gain is measured against the baseline; in the example above, 500 - 480 =
                        // 20 mm.
                        double gain = request.BaselineEnvelopeMm - pose.EnvelopeMm;
                        if (gain <= 0.05)
                        {
                            continue;
                        }

                        if (!improvementByPiece.TryGetValue(request.Candidate.Piece, out double best) ||
                            gain > best)
                        {
                            improvementByPiece[request.Candidate.Piece] = gain;
                        }

                        // Key across all requests, built from the piece name ("-" when null), the
                        // quantized offsets and the normalized rotation scaled by 1000 and
                        // rounded.
                        string key =
                            (request.Candidate.Piece.Name ?? "-") + ":" +
                            Math.Round(pose.Placement.OffsetX / CoordinateQuantumMm) + ":" +
                            Math.Round(pose.Placement.OffsetY / CoordinateQuantumMm) + ":" +
                            Math.Round(NormalizeRotation(pose.Placement.RotationDeg) * 1000.0);

                        if (seen.Add(key))
                        {
                            candidates.Add(new NfpLiteReplayCandidate
                            {
                                Placement = ClonePlacement(pose.Placement, 0, 0),
                                LocalGainMm = gain
                            });
                        }
                    }
                }

                // Summary totals: the cache size, the number of pieces with any improving valid
                // pose, the largest per-piece gain (0 when none) and the sum of per-piece best
                // gains.
                summary.NfpLiteCacheEntries = cache.Count;
                summary.NfpLiteImprovingPieces = improvementByPiece.Count;
                summary.NfpLiteBestLocalGainMm =
                    improvementByPiece.Count == 0 ? 0 : improvementByPiece.Values.Max();
                summary.NfpLiteTotalLocalGainMm = improvementByPiece.Values.Sum();
            }
            catch (Exception ex)
            {
                // An exception is recorded as its type and message; candidates gathered before it
                // are still returned.
                summary.NfpLiteProblem = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // Elapsed time is written on every exit path, including the early returns.
                stopwatch.Stop();
                summary.NfpLiteElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }

            return candidates;
        }

        /// <summary>
        /// Applies candidates one at a time to a working copy of the elite layout, then
        /// hard-validates the result. On success the summary gets the new envelope and gain.
        /// Otherwise it reports the starting length, zero gain and a rolled-back flag.
        /// </summary>
        private static void RunNfpLiteTransactionalReplay(
            IReadOnlyList<NfpLiteReplayCandidate> candidates,
            Summary summary,
            double areaHeight,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            double maximumMilliseconds,
            int maximumAttempts)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // The input count is recorded before any check, so it is set even when an early
                // return follows.
                summary.NfpLiteReplayValidCandidates = candidates.Count;
                maximumMilliseconds = Math.Max(100, maximumMilliseconds);
                maximumAttempts = Math.Clamp(maximumAttempts, 1, 256);

                if (summary.BestHardValidPlacements.Count < 2)
                {
                    summary.NfpLiteReplayProblem = "nessuna elite hard-valid completa";
                    return;
                }

                if (kernelValidator == null)
                {
                    summary.NfpLiteReplayProblem = "kernel validator non disponibile";
                    return;
                }

                List<ExperimentalKernelPlacement> replay =
                    summary.BestHardValidPlacements
                        .Select(p => ClonePlacement(p, 0, 0))
                        .ToList();

                // Position of each piece in the layout; if a piece repeats, its last index wins.
                Dictionary<IsoPiece, int> indexByPiece = new Dictionary<IsoPiece, int>();
                for (int i = 0; i < replay.Count; i++)
                {
                    indexByPiece[replay[i].Piece] = i;
                }

                // Starting envelope; the after-length is preset to it so the exit below reports no
                // change.
                double before = ComputePlacementEnvelopeMm(replay, boundsProvider);
                summary.NfpLiteReplayLengthBeforeMm = before;
                summary.NfpLiteReplayLengthAfterMm = before;
                if (!double.IsFinite(before))
                {
                    summary.NfpLiteReplayProblem = "envelope elite non calcolabile";
                    return;
                }

                // Pieces already moved, allowing one commit per piece. A later, lower-gain
                // candidate for the same piece is skipped without counting as an attempt.
                HashSet<IsoPiece> alreadyReplaced = new HashSet<IsoPiece>();
                // Highest local gain first, then smaller X, then smaller Y, so equal gains are
                // taken in a fixed order.
                foreach (NfpLiteReplayCandidate candidate in candidates
                             .OrderByDescending(c => c.LocalGainMm)
                             .ThenBy(c => c.Placement.OffsetX)
                             .ThenBy(c => c.Placement.OffsetY))
                {
                    // Only candidates that reach the bounds checks count toward the cap; skipped
                    // ones cost nothing.
                    if (summary.NfpLiteReplayAttempted >= maximumAttempts)
                    {
                        break;
                    }

                    if (stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                    {
                        summary.NfpLiteReplayTimedOut = true;
                        break;
                    }

                    if (alreadyReplaced.Contains(candidate.Placement.Piece) ||
                        !indexByPiece.TryGetValue(candidate.Placement.Piece, out int sourceIndex))
                    {
                        continue;
                    }

                    summary.NfpLiteReplayAttempted++;

                    ExperimentalKernelPlacement source = replay[sourceIndex];
                    ExperimentalKernelPlacement replacement =
                        ClonePlacement(candidate.Placement, 0, 0);
                    Rect sourceBounds = boundsProvider(source);
                    Rect targetBounds = boundsProvider(replacement);
                    // Geometric gate before the kernel call. The replacement may sit up to 0.25 mm
                    // (plus Epsilon) outside the area, and its right edge must end at least 0.05
                    // mm left of the piece's current right edge. For example, a current right edge
                    // of 300 rejects a target right edge of 299.96, since that is not below
                    // 299.95.
                    if (sourceBounds.IsEmpty ||
                        targetBounds.IsEmpty ||
                        targetBounds.Left < -0.25 - Epsilon ||
                        targetBounds.Top < -0.25 - Epsilon ||
                        targetBounds.Bottom > areaHeight + 0.25 + Epsilon ||
                        targetBounds.Right >= sourceBounds.Right - 0.05)
                    {
                        summary.NfpLiteReplayRejectedNonImproving++;
                        continue;
                    }

                    // The layout without the moved piece, used both for the kernel check and to
                    // find the right edge the other pieces still reach.
                    List<ExperimentalKernelPlacement> others = new List<ExperimentalKernelPlacement>(replay.Count - 1);
                    for (int i = 0; i < replay.Count; i++)
                    {
                        if (i != sourceIndex)
                        {
                            others.Add(replay[i]);
                        }
                    }

                    ExperimentalKernelValidationResult kernel =
                        kernelValidator(replacement, others);
                    if (kernel.IsInvalid)
                    {
                        summary.NfpLiteReplayRejectedConflict++;
                        continue;
                    }

                    // If any remaining piece has empty bounds, the right edge cannot be known, so
                    // the move is counted as a conflict.
                    double othersRight = 0;
                    bool boundsFailed = false;
                    foreach (ExperimentalKernelPlacement other in others)
                    {
                        Rect otherBounds = boundsProvider(other);
                        if (otherBounds.IsEmpty)
                        {
                            boundsFailed = true;
                            break;
                        }

                        othersRight = Math.Max(othersRight, otherBounds.Right);
                    }

                    if (boundsFailed)
                    {
                        summary.NfpLiteReplayRejectedConflict++;
                        continue;
                    }

                    // Envelope of the layout as it stands, including earlier commits. The move is
                    // refused if the projected envelope exceeds it by more than 0.05 mm; for
                    // example, others at 620 and target at 610 project to 620, which is allowed
                    // against 640.
                    double afterBefore = ComputePlacementEnvelopeMm(replay, boundsProvider);
                    double projected = Math.Max(othersRight, targetBounds.Right);
                    if (!double.IsFinite(afterBefore) || projected > afterBefore + 0.05)
                    {
                        summary.NfpLiteReplayRejectedNonImproving++;
                        continue;
                    }

                    // Commits in place; later candidates are judged against this updated layout.
                    replay[sourceIndex] = replacement;
                    alreadyReplaced.Add(replacement.Piece);
                    summary.NfpLiteReplayCommitted++;
                }

                // The whole-layout check shares this method's stopwatch and budget, so time spent
                // replaying reduces the time left for validation.
                bool valid = HardValidatePlacements(
                    replay,
                    areaHeight,
                    boundsProvider,
                    kernelValidator,
                    stopwatch,
                    maximumMilliseconds,
                    out bool timedOut);
                if (timedOut)
                {
                    summary.NfpLiteReplayTimedOut = true;
                }

                // On failure the summary reports the starting length and zero gain. An earlier
                // problem message is kept; otherwise the message names a timeout or a failed
                // validation.
                if (!valid)
                {
                    summary.NfpLiteReplayRolledBack = true;
                    summary.NfpLiteReplayHardValid = false;
                    summary.NfpLiteReplayLengthAfterMm = before;
                    summary.NfpLiteReplayGainMm = 0;
                    if (string.IsNullOrWhiteSpace(summary.NfpLiteReplayProblem))
                    {
                        summary.NfpLiteReplayProblem = timedOut
                            ? "validazione hard finale interrotta dal timeout"
                            : "validazione hard finale fallita";
                    }
                    return;
                }

                // Gain is clamped at zero, so a valid layout that came out longer reports 0 rather
                // than a negative value.
                double after = ComputePlacementEnvelopeMm(replay, boundsProvider);
                summary.NfpLiteReplayHardValid = true;
                summary.NfpLiteReplayLengthAfterMm = after;
                summary.NfpLiteReplayGainMm = Math.Max(0, before - after);
            }
            catch (Exception ex)
            {
                // An exception is reported like a failed validation, using the starting length
                // already stored in the summary.
                summary.NfpLiteReplayRolledBack = true;
                summary.NfpLiteReplayHardValid = false;
                summary.NfpLiteReplayLengthAfterMm = summary.NfpLiteReplayLengthBeforeMm;
                summary.NfpLiteReplayGainMm = 0;
                summary.NfpLiteReplayProblem = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // Elapsed time is written on every exit, including the early returns and
                // exceptions.
                stopwatch.Stop();
                summary.NfpLiteReplayElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            }
        }
    }
}
