/*
 * Re-decodes the best hard-valid elite layout piece by piece, in its stored order, and records in
 * `summary` how long a "shadow" layout would be. The shadow run does not replace that elite. For
 * each piece a rectangular backbone pose is built first. While the time and check budgets allow,
 * candidate poses are also generated from cached offsets around already decoded anchor pieces. The
 * best of these is kept if the kernel validator accepts it and it beats the current choice. When
 * every piece is decoded, the whole layout is hard-validated and the gain over the baseline length
 * is recorded; otherwise the run is marked rolled back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting
{
    internal static partial class FastNestingV3Pilot
    {
        // --- Shadow decoder NFP-lite geometry-aware -------------------------

        private static void RunNfpLiteGeometryAwareShadowDecoder(
            IReadOnlyList<PieceGroup> groups,
            Summary summary,
            double areaHeight,
            double gapMm,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            double maximumMilliseconds,
            int maximumAnchorsPerPiece,
            int maximumKernelChecks,
            int maximumKernelChecksPerPiece,
            Func<bool>? externalStop)
        {
            // A single stopwatch drives both the geometry budget and the final hard validation,
            // and the finally block reads it for the elapsed time.
            var timer = Stopwatch.StartNew();

            try
            {
                // With no elite there is nothing to re-decode; the finally block still records the
                // elapsed time.
                if (summary.BestHardValidPlacements.Count == 0)
                {
                    summary.NfpLiteShadowProblem = "nessuna elite hard-valid completa";
                    return;
                }

                if (kernelValidator is null)
                {
                    summary.NfpLiteShadowProblem = "kernel validator non disponibile";
                    return;
                }

                // Clamps the budgets. The geometry budget reserves up to 1400 ms, or 30% of the
                // total, for the final validation: 2000 gives 1400, 5000 gives 3600, and the 800
                // floor gives 560. The result never drops below 300.
                maximumMilliseconds = Math.Max(800, maximumMilliseconds);
                maximumAnchorsPerPiece = Math.Clamp(maximumAnchorsPerPiece, 1, 12);
                maximumKernelChecks = Math.Clamp(maximumKernelChecks, 1, 2048);
                maximumKernelChecksPerPiece = Math.Clamp(maximumKernelChecksPerPiece, 1, 32);
                var geometryBudgetMilliseconds = Math.Max(
                    300,
                    maximumMilliseconds - Math.Min(1400, maximumMilliseconds * 0.3));
                // The stored elite order becomes the decoding order; placements are taken through
                // ClonePlacement with zero shifts.
                var baselinePlacements = summary.BestHardValidPlacements
                    .Select(placement => ClonePlacement(placement, 0, 0))
                    .ToList();
                summary.NfpLiteShadowLengthBeforeMm = ComputePlacementEnvelopeMm(baselinePlacements, boundsProvider);
                // The after-length starts equal to the before-length, so any early exit reports no
                // change in length.
                summary.NfpLiteShadowLengthAfterMm = summary.NfpLiteShadowLengthBeforeMm;

                if (!double.IsFinite(summary.NfpLiteShadowLengthBeforeMm))
                {
                    summary.NfpLiteShadowProblem = "envelope baseline non valido";
                    return;
                }

                // ToDictionary throws if two groups share a Piece; the catch below turns that into
                // a rolled-back run with the exception text as the problem.
                var byPiece = groups.ToDictionary(group => group.Piece);
                // Offset lists depend only on the pair of variants, with gapMm fixed for the run,
                // so they are reused across all pieces decoded in this call.
                var cache = new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
                var decoded = new List<RectPlacement>(baselinePlacements.Count);
                // decodedEnvelope is the largest right edge committed so far, the strip length
                // used so far.
                double decodedEnvelope = 0;

                foreach (var storedPlacement in baselinePlacements)
                {
                    // A stop request ends the loop early, and the incomplete-decode check after
                    // the loop then rolls the run back.
                    if (externalStop is not null && externalStop())
                    {
                        summary.NfpLiteShadowTimedOut = true;
                        summary.NfpLiteShadowProblem = "interrotto dall'utente";
                        break;
                    }

                    if (!byPiece.TryGetValue(storedPlacement.Piece, out var group))
                    {
                        summary.NfpLiteShadowProblem = $"gruppo mancante per {storedPlacement.Piece.Name ?? "-"}";
                        break;
                    }

                    var variant = FindVariant(group, storedPlacement.RotationDeg);
                    // A variant taller than the strip (beyond Epsilon) can never fit, so decoding
                    // stops here.
                    if (variant is null || variant.LocalBounds.Height > areaHeight + Epsilon)
                    {
                        summary.NfpLiteShadowProblem = $"variante elite non utilizzabile per {storedPlacement.Piece.Name ?? "-"}";
                        break;
                    }

                    // The backbone pose is the fallback for this piece, and its envelope caps how
                    // far geometry-aware candidates may extend.
                    var backbone = BuildShadowBackboneProbe(
                        group,
                        variant,
                        decoded,
                        decodedEnvelope,
                        areaHeight,
                        gapMm,
                        boundsProvider);

                    if (backbone is null)
                    {
                        summary.NfpLiteShadowProblem = $"fallback rettangolare non disponibile per {storedPlacement.Piece.Name ?? "-"}";
                        break;
                    }

                    var selected = backbone;
                    var geometryAwareSelected = false;

                    // The first piece has no anchors, so it always takes the backbone pose. The
                    // cutoff flag is raised only when time, not the kernel-check total, blocked
                    // the geometry search.
                    var canPump = decoded.Count > 0 &&
                                  timer.Elapsed.TotalMilliseconds < geometryBudgetMilliseconds &&
                                  summary.NfpLiteShadowKernelChecks < maximumKernelChecks;
                    if (!canPump && decoded.Count > 0 && timer.Elapsed.TotalMilliseconds >= geometryBudgetMilliseconds)
                    {
                        summary.NfpLiteShadowGeometryCutoff = true;
                    }

                    if (canPump)
                    {
                        var anchors = SelectShadowAnchors(decoded, decodedEnvelope, maximumAnchorsPerPiece);
                        // Candidates are deduplicated by quantized position, keeping the better
                        // probe for each cell.
                        var probesByPosition = new Dictionary<string, CandidateProbe>(StringComparer.Ordinal);

                        foreach (var anchor in anchors)
                        {
                            if (timer.Elapsed.TotalMilliseconds >= geometryBudgetMilliseconds)
                            {
                                summary.NfpLiteShadowGeometryCutoff = true;
                                break;
                            }

                            summary.NfpLiteShadowPairRequests++;
                            var cacheKey = BuildNfpLiteCacheKey(anchor.Variant, variant);
                            // A cache miss builds the offsets once for this anchor/variant pair
                            // and updates the generation statistics.
                            if (!cache.TryGetValue(cacheKey, out var cacheEntry))
                            {
                                summary.NfpLiteShadowCacheMisses++;
                                var relativeOffsets = BuildNfpLiteRelativeOffsets(anchor.Variant, variant, gapMm);
                                cacheEntry = new NfpLiteCacheEntry
                                {
                                    RelativeOffsets = relativeOffsets
                                };
                                cache.Add(cacheKey, cacheEntry);
                                summary.NfpLiteShadowGeneratedOffsets += relativeOffsets.Count;
                                summary.NfpLiteShadowCacheEntries = cache.Count;
                            }
                            else
                            {
                                summary.NfpLiteShadowCacheHits++;
                            }

                            foreach (var relativeOffset in cacheEntry.RelativeOffsets)
                            {
                                if (timer.Elapsed.TotalMilliseconds >= geometryBudgetMilliseconds)
                                {
                                    summary.NfpLiteShadowGeometryCutoff = true;
                                    break;
                                }

                                // Each cached offset is relative to the anchor's offset, so the
                                // candidate lands at anchor position plus offset, with the new
                                // piece's rotation.
                                var candidatePlacement = new ExperimentalKernelPlacement
                                {
                                    Piece = group.Piece,
                                    OffsetX = anchor.Placement.OffsetX + relativeOffset.X,
                                    OffsetY = anchor.Placement.OffsetY + relativeOffset.Y,
                                    RotationDeg = variant.Polygon.RotationDeg
                                };
                                var bounds = boundsProvider(candidatePlacement);
                                // Rejects candidates that fall outside the strip or would lengthen
                                // the layout beyond the backbone's envelope by more than 0.05 mm.
                                // For example, with a backbone envelope of 1200 and a candidate
                                // right edge of 1210, the candidate is dropped.
                                if (bounds.IsEmpty || bounds.Left < -Epsilon || bounds.Top < -Epsilon ||
                                    bounds.Bottom > areaHeight + Epsilon ||
                                    Math.Max(decodedEnvelope, bounds.Right) > backbone.EnvelopeMm + 0.05)
                                {
                                    continue;
                                }

                                // The probe is scored against the committed layout before any
                                // kernel check, so ranking does not cost validator calls.
                                var probe = CreateShadowProbe(
                                    candidatePlacement,
                                    variant,
                                    bounds,
                                    decoded,
                                    decodedEnvelope,
                                    areaHeight,
                                    gapMm,
                                    true);
                                // Offsets that round to the same multiple of CoordinateQuantumMm
                                // share a key.
                                var positionKey = $"{Math.Round(candidatePlacement.OffsetX / CoordinateQuantumMm)}:{Math.Round(candidatePlacement.OffsetY / CoordinateQuantumMm)}";
                                if (!probesByPosition.TryGetValue(positionKey, out var previous) ||
                                    IsShadowProbeBetter(probe, previous))
                                {
                                    probesByPosition[positionKey] = probe;
                                }
                            }
                        }

                        // Ranks by resulting envelope, then right edge, then left edge, then more
                        // contacts, then top. It keeps at least 6 candidates, or twice the
                        // per-piece limit (32 gives 64), so invalid ones can be skipped without
                        // running out.
                        var candidateProbes = probesByPosition.Values
                            .OrderBy(probe => probe.EnvelopeMm)
                            .ThenBy(probe => probe.Bounds.Right)
                            .ThenBy(probe => probe.Bounds.Left)
                            .ThenByDescending(probe => probe.Contacts)
                            .ThenBy(probe => probe.Bounds.Top)
                            .Take(Math.Max(6, maximumKernelChecksPerPiece * 2))
                            .ToList();
                        summary.NfpLiteShadowCandidatePoses += candidateProbes.Count;

                        var checkedForPiece = 0;
                        foreach (var probe in candidateProbes)
                        {
                            // Stops at whichever comes first: the per-piece check limit, the
                            // global check limit, or the geometry time budget.
                            if (checkedForPiece >= maximumKernelChecksPerPiece ||
                                summary.NfpLiteShadowKernelChecks >= maximumKernelChecks ||
                                timer.Elapsed.TotalMilliseconds >= geometryBudgetMilliseconds)
                            {
                                if (timer.Elapsed.TotalMilliseconds >= geometryBudgetMilliseconds)
                                {
                                    summary.NfpLiteShadowGeometryCutoff = true;
                                }
                                break;
                            }

                            checkedForPiece++;
                            summary.NfpLiteShadowKernelChecks++;
                            // The committed list is rebuilt for each check from every piece
                            // decoded so far.
                            var committedPlacements = decoded.Select(placement => placement.Placement).ToList();
                            var result = kernelValidator(probe.Placement, committedPlacements);
                            // The backbone pose is not kernel-checked here. A valid candidate
                            // replaces the current choice only if IsShadowProbeBetter ranks it
                            // ahead, starting from the backbone.
                            if (result.IsInvalid)
                            {
                                continue;
                            }

                            summary.NfpLiteShadowKernelValid++;
                            if (IsShadowProbeBetter(probe, selected))
                            {
                                selected = probe;
                                geometryAwareSelected = true;
                            }
                        }
                    }

                    if (geometryAwareSelected)
                    {
                        summary.NfpLiteShadowNfpSelected++;
                    }
                    else
                    {
                        summary.NfpLiteShadowBackboneSelected++;
                    }

                    // The chosen pose is committed, and later pieces treat it as an anchor and as
                    // an obstacle for validation.
                    decoded.Add(new RectPlacement
                    {
                        Placement = ClonePlacement(selected.Placement, 0, 0),
                        Bounds = selected.Bounds,
                        Variant = variant
                    });
                    // Only the right edge matters for the envelope, because the strip height is
                    // fixed by areaHeight.
                    decodedEnvelope = Math.Max(decodedEnvelope, selected.Bounds.Right);
                    summary.NfpLiteShadowPieces = decoded.Count;
                }

                // Any break in the loop leaves fewer decoded pieces than the baseline. A specific
                // problem message set earlier is kept over the generic one.
                if (decoded.Count != baselinePlacements.Count)
                {
                    summary.NfpLiteShadowComplete = false;
                    summary.NfpLiteShadowRolledBack = true;
                    if (string.IsNullOrWhiteSpace(summary.NfpLiteShadowProblem))
                    {
                        summary.NfpLiteShadowProblem = "decoder shadow incompleto";
                    }
                    return;
                }

                summary.NfpLiteShadowComplete = true;
                var shadowPlacements = decoded.Select(placement => ClonePlacement(placement.Placement, 0, 0)).ToList();
                // The envelope is recomputed from bounds of the final placements instead of
                // reusing decodedEnvelope.
                var shadowEnvelope = ComputePlacementEnvelopeMm(shadowPlacements, boundsProvider);
                if (!double.IsFinite(shadowEnvelope))
                {
                    summary.NfpLiteShadowRolledBack = true;
                    summary.NfpLiteShadowProblem = "envelope shadow non valido";
                    return;
                }

                summary.NfpLiteShadowLengthAfterMm = shadowEnvelope;
                var finalValidationStopped = false;
                // Final validation runs against the full maximumMilliseconds on the same timer,
                // using the time the geometry budget left over.
                var hardValid = HardValidatePlacements(
                    shadowPlacements,
                    areaHeight,
                    boundsProvider,
                    kernelValidator,
                    timer,
                    maximumMilliseconds,
                    out finalValidationStopped);
                // A validation stopped by timeout rolls back even though the decode was complete,
                // because hard validity is unproven.
                if (finalValidationStopped)
                {
                    summary.NfpLiteShadowTimedOut = true;
                    summary.NfpLiteShadowRolledBack = true;
                    summary.NfpLiteShadowProblem = "validazione hard finale interrotta dal timeout";
                    return;
                }

                summary.NfpLiteShadowHardValid = hardValid;
                if (!hardValid)
                {
                    summary.NfpLiteShadowRolledBack = true;
                    summary.NfpLiteShadowGainMm = 0;
                    summary.NfpLiteShadowProblem = "validazione hard finale fallita";
                    return;
                }

                // Positive gain means a shorter layout: 1500 before and 1460 after gives 40. The
                // value is not clamped, so a longer shadow gives a negative gain.
                summary.NfpLiteShadowGainMm = summary.NfpLiteShadowLengthBeforeMm - shadowEnvelope;
            }
            catch (Exception ex)
            {
                // An exception anywhere in the run leaves the summary marked rolled back and not
                // hard-valid, with zero gain.
                summary.NfpLiteShadowRolledBack = true;
                summary.NfpLiteShadowHardValid = false;
                summary.NfpLiteShadowGainMm = 0;
                summary.NfpLiteShadowProblem = $"{ex.GetType().Name}: {ex.Message}";
            }
            finally
            {
                // The finally block runs on every exit, including early returns, so elapsed time
                // is always recorded. Exceeding the total budget marks a timeout even if decoding
                // finished.
                timer.Stop();
                summary.NfpLiteShadowElapsedMilliseconds = timer.Elapsed.TotalMilliseconds;
                if (timer.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                {
                    summary.NfpLiteShadowTimedOut = true;
                }
            }
        }
    }
}
