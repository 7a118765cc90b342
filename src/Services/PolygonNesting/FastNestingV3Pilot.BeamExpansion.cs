/*
 * Supports a beam search that places pieces one at a time along a strip, where a state's used
 * length is its rightmost placed bound. Option lists are trimmed with a shared ranking: smaller
 * envelope first, then smaller right edge, then more contacts. Child states copy their parent's
 * placed and remaining lists so the parent stays unchanged, and each child extends a path
 * signature recording how every step was chosen. BuildShadowBeamNfpProbes turns cached
 * anchor-relative offsets into extra candidate poses, filters and de-duplicates them, and
 * kernel-validates a capped number of them. The Summary object and the offset cache are mutated in
 * place, so counters and the global kernel-check budget carry across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting
{
    internal static partial class FastNestingV3Pilot
    {
        /// <summary>
        /// Keeps at most one choice-index-0 option (the best-ranked one), then fills up to
        /// maximumCount with the best-ranked out-of-order options. The kept backbone therefore
        /// always leads the returned list.
        /// </summary>
        private static List<AdaptiveRotationOption> SelectAdaptiveRotationPieceOptions(
            IReadOnlyList<AdaptiveRotationOption> options,
            int maximumCount)
        {
            var selected = new List<AdaptiveRotationOption>(maximumCount);
            // Only the single best option whose ChoiceIndex is 0 survives; any other index-0
            // options (for example other rotations of the same piece) are dropped here.
            var backbone = options
                .Where(o => o.ChoiceIndex == 0)
                .OrderBy(o => o.Backbone.EnvelopeMm)
                .ThenBy(o => o.Backbone.Bounds.Right)
                .ThenByDescending(o => o.Backbone.Contacts)
                .FirstOrDefault();
            if (backbone != null)
            {
                selected.Add(backbone);
            }

            // ChoiceIndex is the last tie-break so that options with identical geometry scores
            // come out in a repeatable order.
            foreach (var option in options
                         .Where(o => o.ChoiceIndex != 0)
                         .OrderBy(o => o.Backbone.EnvelopeMm)
                         .ThenBy(o => o.Backbone.Bounds.Right)
                         .ThenByDescending(o => o.Backbone.Contacts)
                         .ThenBy(o => o.ChoiceIndex))
            {
                // The backbone added above counts toward the cap, so with maximumCount 3 at most
                // two out-of-order options follow it.
                if (selected.Count >= maximumCount)
                {
                    break;
                }

                selected.Add(option);
            }

            if (selected.Count == 0)
            {
                selected.AddRange(options
                    .OrderBy(o => o.Backbone.EnvelopeMm)
                    .ThenBy(o => o.Backbone.Bounds.Right)
                    .ThenByDescending(o => o.Backbone.Contacts)
                    .Take(maximumCount));
            }

            return selected;
        }

        /// <summary>
        /// Applies the same ranking as the selection methods as a pairwise test: lower envelope
        /// wins, then lower right edge, then more contacts, then lower ChoiceIndex. A full tie
        /// returns false, so an equal candidate never replaces the current pick.
        /// </summary>
        private static bool IsAdaptiveRotationOptionBetter(
            AdaptiveRotationOption candidate,
            AdaptiveRotationOption selected)
        {
            int comparison = candidate.Backbone.EnvelopeMm.CompareTo(selected.Backbone.EnvelopeMm);
            if (comparison != 0)
            {
                return comparison < 0;
            }

            comparison = candidate.Backbone.Bounds.Right.CompareTo(selected.Backbone.Bounds.Right);
            if (comparison != 0)
            {
                return comparison < 0;
            }

            // Arguments are swapped so that more contacts wins: candidate 3 and selected 2 gives
            // 2.CompareTo(3) = -1, which returns true.
            comparison = selected.Backbone.Contacts.CompareTo(candidate.Backbone.Contacts);
            if (comparison != 0)
            {
                return comparison < 0;
            }

            return candidate.ChoiceIndex < selected.ChoiceIndex;
        }

        /// <summary>
        /// Builds a new state one placement deeper without touching the parent, so several children
        /// can share one parent. ChoiceIndex must be a valid index into parent.Remaining, because
        /// that entry is the piece removed here.
        /// </summary>
        private static AdaptiveRotationBeamState CreateAdaptiveRotationBeamChild(
            AdaptiveRotationBeamState parent,
            AdaptiveRotationOption option,
            CandidateProbe probe,
            bool fromNfp,
            bool fromFallback = false)
        {
            // Fresh lists are built instead of appending to the parent's, because sibling children
            // are created from the same parent.
            var placed = new List<RectPlacement>(parent.Placed.Count + 1);
            placed.AddRange(parent.Placed);
            placed.Add(new RectPlacement
            {
                Placement = ClonePlacement(probe.Placement, 0, 0),
                Bounds = probe.Bounds,
                Variant = option.Variant
            });

            // The capacity Count - 1 requires at least one remaining piece; an empty Remaining
            // list would make the capacity negative and throw.
            var remaining = new List<ExperimentalKernelPlacement>(parent.Remaining.Count - 1);
            for (int i = 0; i < parent.Remaining.Count; i++)
            {
                if (i != option.ChoiceIndex)
                {
                    remaining.Add(parent.Remaining[i]);
                }
            }

            // One path step: piece name (or "-"), source tag (N for offset-based, F for fallback,
            // B otherwise), R or C for rotation alternative, choice index, rotation in tenths of a
            // degree, and quantized offsets. A probe at 90° gives 900 for the rotation field.
            string step = (option.Group.Piece.Name ?? "-") + ":" +
                          (fromNfp ? "N" : (fromFallback ? "F" : "B")) + ":" +
                          (option.IsRotationAlternative ? "R" : "C") + ":" +
                          option.ChoiceIndex.ToString(CultureInfo.InvariantCulture) + ":" +
                          Math.Round(NormalizeRotation(probe.Placement.RotationDeg) * 10d).ToString() + ":" +
                          Math.Round(probe.Placement.OffsetX / CoordinateQuantumMm).ToString() + ":" +
                          Math.Round(probe.Placement.OffsetY / CoordinateQuantumMm).ToString();
            return new AdaptiveRotationBeamState
            {
                Placed = placed,
                Remaining = remaining,
                CurrentRight = Math.Max(parent.CurrentRight, probe.Bounds.Right),
                NfpSelections = parent.NfpSelections + (fromNfp ? 1 : 0),
                BackboneSelections = parent.BackboneSelections + (fromNfp ? 0 : 1),
                TotalContacts = parent.TotalContacts + probe.Contacts,
                OrderDeviations = parent.OrderDeviations + (option.ChoiceIndex > 0 ? 1 : 0),
                RotationDeviations = parent.RotationDeviations + (option.IsRotationAlternative ? 1 : 0),
                FallbackSelections = parent.FallbackSelections + (fromFallback ? 1 : 0),
                PathSignature = parent.PathSignature + "|" + step
            };
        }

        /// <summary>
        /// Picks another variant of the group whose rotation differs from the current one by at
        /// least 150°. It prefers the one nearest to 180°, then the narrower one, then the shorter
        /// one.
        /// </summary>
        private static VariantBox FindOppositeDistinctVariant(PieceGroup group, VariantBox current)
        {
            var opposite = group.Variants
                .Where(v => !ReferenceEquals(v, current))
                .Select(v => new { Variant = v, Distance = RotationDistanceDeg(v.Polygon.RotationDeg, current.Polygon.RotationDeg) })
                .Where(x => x.Distance >= 150.0)
                .OrderBy(x => Math.Abs(180.0 - x.Distance))
                .ThenBy(x => x.Variant.LocalBounds.Width)
                .ThenBy(x => x.Variant.LocalBounds.Height)
                .Select(x => x.Variant)
                .FirstOrDefault();
            if (opposite == null)
            {
                return null;
            }

            // Only the top-ranked opposite variant is checked. If its outline is just a shifted
            // copy of the current one (a shape symmetric under that turn), null is returned even
            // when a lower-ranked variant would differ.
            return AreVariantsTranslationEquivalent(current, opposite) ? null : opposite;
        }

        /// <summary>
        /// Treats two variants as the same shape in different positions when their outer contours
        /// have the same vertex count, near-equal bounds, and the same set of vertices once each is
        /// measured from its own bounds' top-left corner.
        /// </summary>
        private static bool AreVariantsTranslationEquivalent(VariantBox a, VariantBox b)
        {
            IReadOnlyList<System.Windows.Point> ap = a.Polygon.OuterContour;
            IReadOnlyList<System.Windows.Point> bp = b.Polygon.OuterContour;
            if (ap.Count != bp.Count || ap.Count == 0)
            {
                return false;
            }

            // A 0.15 tolerance on width and height rejects clearly different shapes before the
            // per-vertex comparison.
            if (Math.Abs(a.LocalBounds.Width - b.LocalBounds.Width) > 0.15 ||
                Math.Abs(a.LocalBounds.Height - b.LocalBounds.Height) > 0.15)
            {
                return false;
            }

            // Each vertex becomes an "x:y" key in quantum steps from the bounds' top-left. With
            // left 10 and top 5, the point (12, 7) is keyed from the offset (2, 2) divided by
            // CoordinateQuantumMm and rounded.
            HashSet<string> BuildNormalizedPointSet(IReadOnlyList<System.Windows.Point> points, System.Windows.Rect bounds)
            {
                var result = new HashSet<string>(StringComparer.Ordinal);
                foreach (System.Windows.Point p in points)
                {
                    long x = (long)Math.Round((p.X - bounds.Left) / CoordinateQuantumMm);
                    long y = (long)Math.Round((p.Y - bounds.Top) / CoordinateQuantumMm);
                    result.Add(x.ToString(CultureInfo.InvariantCulture) + ":" +
                               y.ToString(CultureInfo.InvariantCulture));
                }

                return result;
            }

            HashSet<string> aSet = BuildNormalizedPointSet(ap, a.LocalBounds);
            HashSet<string> bSet = BuildNormalizedPointSet(bp, b.LocalBounds);
            // Comparing sets ignores vertex order and starting vertex, and repeated vertices
            // collapse into one key.
            return aSet.SetEquals(bSet);
        }

        /// <summary>
        /// Same selection rule as SelectAdaptiveRotationPieceOptions, applied to options without
        /// rotation alternatives.
        /// </summary>
        private static List<AdaptivePieceOption> SelectAdaptivePieceOptions(
            IReadOnlyList<AdaptivePieceOption> options,
            int maximumCount)
        {
            var selected = new List<AdaptivePieceOption>(maximumCount);
            var backbone = options
                .Where(o => o.ChoiceIndex == 0)
                .OrderBy(o => o.Backbone.EnvelopeMm)
                .ThenBy(o => o.Backbone.Bounds.Right)
                .ThenByDescending(o => o.Backbone.Contacts)
                .FirstOrDefault();
            if (backbone != null)
            {
                selected.Add(backbone);
            }

            foreach (var option in options
                         .Where(o => o.ChoiceIndex != 0)
                         .OrderBy(o => o.Backbone.EnvelopeMm)
                         .ThenBy(o => o.Backbone.Bounds.Right)
                         .ThenByDescending(o => o.Backbone.Contacts)
                         .ThenBy(o => o.ChoiceIndex))
            {
                if (selected.Count >= maximumCount)
                {
                    break;
                }

                selected.Add(option);
            }

            if (selected.Count == 0)
            {
                selected.AddRange(options
                    .OrderBy(o => o.Backbone.EnvelopeMm)
                    .ThenBy(o => o.Backbone.Bounds.Right)
                    .ThenByDescending(o => o.Backbone.Contacts)
                    .Take(maximumCount));
            }

            return selected;
        }

        /// <summary>
        /// Same child construction as CreateAdaptiveRotationBeamChild, but without rotation
        /// tracking: there is no RotationDeviations counter and no rotation fields in the path
        /// step.
        /// </summary>
        private static AdaptiveBeamState CreateAdaptiveBeamChild(
            AdaptiveBeamState parent,
            AdaptivePieceOption option,
            CandidateProbe probe,
            bool fromNfp,
            bool fromFallback = false)
        {
            var placed = new List<RectPlacement>(parent.Placed.Count + 1);
            placed.AddRange(parent.Placed);
            placed.Add(new RectPlacement
            {
                Placement = ClonePlacement(probe.Placement, 0, 0),
                Bounds = probe.Bounds,
                Variant = option.Variant
            });

            var remaining = new List<ExperimentalKernelPlacement>(parent.Remaining.Count - 1);
            for (int i = 0; i < parent.Remaining.Count; i++)
            {
                if (i != option.ChoiceIndex)
                {
                    remaining.Add(parent.Remaining[i]);
                }
            }

            // The step has five fields instead of seven (no R/C tag and no rotation), so these
            // signatures are not comparable with the rotation-aware ones.
            string step = (option.Group.Piece.Name ?? "-") + ":" +
                          (fromNfp ? "N" : (fromFallback ? "F" : "B")) + ":" +
                          option.ChoiceIndex.ToString(CultureInfo.InvariantCulture) + ":" +
                          Math.Round(probe.Placement.OffsetX / CoordinateQuantumMm).ToString() + ":" +
                          Math.Round(probe.Placement.OffsetY / CoordinateQuantumMm).ToString();
            return new AdaptiveBeamState
            {
                Placed = placed,
                Remaining = remaining,
                CurrentRight = Math.Max(parent.CurrentRight, probe.Bounds.Right),
                NfpSelections = parent.NfpSelections + (fromNfp ? 1 : 0),
                BackboneSelections = parent.BackboneSelections + (fromNfp ? 0 : 1),
                TotalContacts = parent.TotalContacts + probe.Contacts,
                OrderDeviations = parent.OrderDeviations + (option.ChoiceIndex > 0 ? 1 : 0),
                FallbackSelections = parent.FallbackSelections + (fromFallback ? 1 : 0),
                PathSignature = parent.PathSignature + "|" + step
            };
        }

        /// <summary>
        /// Returns up to maximumOrders length-policy solutions with distinct piece orders. The best
        /// solution for preferredSeed comes first even when another seed is shorter, and the rest
        /// follow by length, then secondary score.
        /// </summary>
        private static List<CandidateSolution> SelectPortfolioSolutions(
            IReadOnlyList<CandidateSolution> solutions,
            string preferredSeed,
            int maximumOrders)
        {
            var result = new List<CandidateSolution>(maximumOrders);
            var orderSignatures = new HashSet<string>(StringComparer.Ordinal);

            // Deduplicates by piece order only, so two solutions with the same order but different
            // positions count once and the first one added is kept.
            void AddIfPossible(CandidateSolution solution)
            {
                if (solution == null)
                {
                    return;
                }

                var signature = BuildSolutionOrderSignature(solution);
                if (!orderSignatures.Add(signature))
                {
                    return;
                }

                result.Add(solution);
            }

            // If no length-policy solution has this seed, this is null and AddIfPossible ignores
            // it.
            var lengthBest = solutions
                .Where(s => s.Policy == PlacementPolicy.Length && string.Equals(s.SeedName, preferredSeed, StringComparison.Ordinal))
                .OrderBy(s => s.LengthMm)
                .ThenBy(s => s.SecondaryScore)
                .FirstOrDefault();
            AddIfPossible(lengthBest);

            // The preferred-seed winner shows up again in this loop, but its signature is already
            // registered, so it is skipped.
            foreach (var candidate in solutions
                         .Where(s => s.Policy == PlacementPolicy.Length)
                         .OrderBy(s => s.LengthMm)
                         .ThenBy(s => s.SecondaryScore))
            {
                AddIfPossible(candidate);
                if (result.Count >= maximumOrders)
                {
                    break;
                }
            }

            return result;
        }

        private static string BuildSolutionOrderSignature(CandidateSolution solution)
        {
            return BuildPlacementOrderSignature(solution.Placements);
        }

        /// <summary>
        /// Joins piece names in placement order, for example "A&gt;B&gt;-" when the third piece has
        /// no name; pieces sharing a name are indistinguishable here.
        /// </summary>
        private static string BuildPlacementOrderSignature(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            return string.Join(">", placements.Select(p => p.Piece.Name ?? "-"));
        }

        /// <summary>
        /// For one state and one variant, each anchor chosen by SelectShadowAnchors contributes
        /// offsets from the shared cache, computed on a miss. The resulting poses are filtered,
        /// de-duplicated and ranked, and the leading ones are kernel-validated. Returns only
        /// validated probes, at most maximumKernelChecksPerStatePiece of them.
        /// </summary>
        private static List<CandidateProbe> BuildShadowBeamNfpProbes(
            PieceGroup group,
            VariantBox variant,
            ShadowBeamState state,
            CandidateProbe backbone,
            Dictionary<string, NfpLiteCacheEntry> cache,
            Summary summary,
            double areaHeight,
            double gapMm,
            Func<ExperimentalKernelPlacement, System.Windows.Rect> boundsProvider,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Stopwatch watch,
            double geometryDeadlineMilliseconds,
            int maximumAnchorsPerState,
            int maximumKernelChecks,
            int maximumKernelChecksPerStatePiece)
        {
            // Keyed by quantized offset so that the same pose reached from different anchors is
            // evaluated once.
            var uniqueProbes = new Dictionary<string, CandidateProbe>(StringComparer.Ordinal);
            foreach (RectPlacement anchor in SelectShadowAnchors(state.Placed, state.CurrentRight, maximumAnchorsPerState))
            {
                // The deadline is compared with the stopwatch's total elapsed time, so it is
                // shared across every call using the same watch, not measured per call.
                if (watch.Elapsed.TotalMilliseconds >= geometryDeadlineMilliseconds)
                {
                    summary.NfpLiteBeamGeometryCutoff = true;
                    break;
                }

                summary.NfpLiteBeamPairRequests++;
                // Offsets depend only on the anchor and moving variant pair, so repeated pairs
                // across states reuse one computed list.
                string cacheKey = BuildNfpLiteCacheKey(anchor.Variant, variant);
                NfpLiteCacheEntry cacheEntry;
                if (!cache.TryGetValue(cacheKey, out cacheEntry))
                {
                    summary.NfpLiteBeamCacheMisses++;
                    IReadOnlyList<System.Windows.Point> relative = BuildNfpLiteRelativeOffsets(
                        anchor.Variant,
                        variant,
                        gapMm);
                    cacheEntry = new NfpLiteCacheEntry { RelativeOffsets = relative };
                    // The cache is owned by the caller and grows across calls, which is why the
                    // entry count is copied into the summary here.
                    cache.Add(cacheKey, cacheEntry);
                    summary.NfpLiteBeamGeneratedOffsets += relative.Count;
                    summary.NfpLiteBeamCacheEntries = cache.Count;
                }
                else
                {
                    summary.NfpLiteBeamCacheHits++;
                }

                // Each relative offset is added to the anchor's absolute offset to give a
                // candidate pose for this variant.
                foreach (System.Windows.Point offset in cacheEntry.RelativeOffsets)
                {
                    if (watch.Elapsed.TotalMilliseconds >= geometryDeadlineMilliseconds)
                    {
                        summary.NfpLiteBeamGeometryCutoff = true;
                        break;
                    }

                    var placement = new ExperimentalKernelPlacement
                    {
                        Piece = group.Piece,
                        OffsetX = anchor.Placement.OffsetX + offset.X,
                        OffsetY = anchor.Placement.OffsetY + offset.Y,
                        RotationDeg = variant.Polygon.RotationDeg
                    };

                    System.Windows.Rect bounds = boundsProvider(placement);
                    if (!IsShadowBoundsInside(bounds, areaHeight))
                    {
                        continue;
                    }

                    // Poses that would stretch the strip beyond the backbone probe's envelope
                    // (plus 0.05) are dropped. With a backbone envelope of 500, a pose pushing the
                    // right edge to 500.1 is discarded.
                    if (Math.Max(state.CurrentRight, bounds.Right) > backbone.EnvelopeMm + 0.05)
                    {
                        continue;
                    }

                    double deltaFromBackboneX = Math.Abs(placement.OffsetX - backbone.Placement.OffsetX);
                    double deltaFromBackboneY = Math.Abs(placement.OffsetY - backbone.Placement.OffsetY);
                    // A pose within 0.05 of the backbone pose on both axes would repeat the
                    // backbone candidate, so it is skipped.
                    if (deltaFromBackboneX <= 0.05 && deltaFromBackboneY <= 0.05)
                    {
                        continue;
                    }

                    var probe = CreateShadowProbe(
                        placement,
                        variant,
                        bounds,
                        state.Placed,
                        state.CurrentRight,
                        areaHeight,
                        gapMm,
                        true);
                    // Rotation is not part of the key because every pose in this call uses the
                    // same variant.
                    string key = Math.Round(placement.OffsetX / CoordinateQuantumMm).ToString() + ":" +
                                 Math.Round(placement.OffsetY / CoordinateQuantumMm).ToString();
                    // On a key collision, IsShadowProbeBetter decides which probe keeps the slot.
                    if (!uniqueProbes.TryGetValue(key, out CandidateProbe existing) ||
                        IsShadowProbeBetter(probe, existing))
                    {
                        uniqueProbes[key] = probe;
                    }
                }
            }

            // Ranked like the options: smallest envelope, then right edge, then left edge, then
            // most contacts, then top edge.
            var ordered = uniqueProbes.Values
                .OrderBy(p => p.EnvelopeMm)
                .ThenBy(p => p.Bounds.Right)
                .ThenBy(p => p.Bounds.Left)
                .ThenByDescending(p => p.Contacts)
                .ThenBy(p => p.Bounds.Top)
                .Take(Math.Max(5, maximumKernelChecksPerStatePiece * 2))
                .ToList();
            summary.NfpLiteBeamCandidatePoses += ordered.Count;

            var result = new List<CandidateProbe>(maximumKernelChecksPerStatePiece);
            var perStateKernelChecks = 0;
            // Validation runs against the bare placements of the state's pieces, without their
            // cached bounds.
            var placedRaw = state.Placed.Select(p => p.Placement).ToList();
            foreach (CandidateProbe probe in ordered)
            {
                // Stops at the per-call limit, at the global limit held in the summary counter
                // across calls, or at the deadline; only the deadline sets the cutoff flag.
                if (perStateKernelChecks >= maximumKernelChecksPerStatePiece ||
                    summary.NfpLiteBeamKernelChecks >= maximumKernelChecks ||
                    watch.Elapsed.TotalMilliseconds >= geometryDeadlineMilliseconds)
                {
                    if (watch.Elapsed.TotalMilliseconds >= geometryDeadlineMilliseconds)
                    {
                        summary.NfpLiteBeamGeometryCutoff = true;
                    }

                    break;
                }

                // Both counters are advanced before validating, so checks that fail still use up
                // the budgets.
                perStateKernelChecks++;
                summary.NfpLiteBeamKernelChecks++;
                ExperimentalKernelValidationResult validation =
                    kernelValidator(probe.Placement, placedRaw);
                if (validation.IsInvalid)
                {
                    continue;
                }

                summary.NfpLiteBeamKernelValid++;
                result.Add(probe);
            }

            return result;
        }
    }
}
