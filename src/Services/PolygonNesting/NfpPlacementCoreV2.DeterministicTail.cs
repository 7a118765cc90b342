/*
 * Resumes nesting from the best partial layout and places the missing pieces in a deterministic
 * tail, returning a summary shaped like the one from RunControlledPlacement. The seed keeps one
 * placement per piece, optionally checked by the kernel. The missing pieces are queued by
 * preferred rank and then by area, and each one goes either into an open vertical lane or into a
 * new lane opened past the current frontier, using legacy branches, an optional NFP branch and an
 * optional lookahead. Once every piece is placed, the layout can have its right suffix destroyed
 * and rebuilt by a beam search, and then its two rightmost placements are reflowed. All local
 * functions share result.Placements as the working layout and share scope for the lane lists, the
 * placed and missing sets and the tail deadline flag, so Commit must be the only path that adds a
 * tail placement and updates the lanes together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    // Riprende il miglior layout parziale e posa i pezzi mancanti in una coda deterministica:
    // corsie verticali oltre la frontiera del parziale, nell'ordine preferito, ogni posa
    // convalidata dal kernel ed entro il limite di tempo. Il riepilogo ha la forma di RunControlledPlacement.
    public static NfpCoreV2ControlledPlacementSummary ResumeBestPartialWithDeterministicTail(
        IReadOnlyList<PreparedPolygon> variants,
        double areaHeight,
        NfpCoreV2ControlledPlacementSummary bestPartial,
        Func<bool> shouldStop,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        double gapMm,
        int candidateLimit,
        IEnumerable<IsoPiece>? restrictedPieces,
        IReadOnlyList<IsoPiece>? preferredOrder,
        int maximumMissingPieces,
        bool strictSeed,
        bool adaptiveTail,
        int adaptiveTailWindowSize,
        bool laneOpenMicroBeam,
        int laneOpenBeamWidth,
        int laneOpenReferencePieces,
        int laneOpenNfpCandidateBudget,
        bool laneOpenLookahead,
        int laneOpenLookaheadDepth,
        bool rightSuffixDestroyRebuild,
        int rightSuffixLaneCount,
        int rightSuffixMaximumPieces,
        int rightSuffixMaximumOrders,
        int rightSuffixBeamWidth,
        int rightSuffixCandidateLimit,
        Action<ExperimentalKernelPlacement, int, int>? livePlacementApplied)
    {
        // Feeds TotalElapsedMs on every return path, including the early ones.
        var overall = Stopwatch.StartNew();
        // Only valid variants count, so RequestedPieces is the number of pieces that have at least
        // one valid variant; ordering the variants by normalized rotation keeps later variant
        // loops deterministic.
        var groups = variants
            .Where(v => v.IsValid)
            .GroupBy(v => v.Piece)
            .Select(g => (Piece: g.Key, Variants: g.OrderBy(v => NormalizeRotation(v.RotationDeg)).ToList()))
            .ToList();
        // Lookahead only runs inside the micro-beam, so enabling it alone has no effect.
        var lookahead = laneOpenMicroBeam && laneOpenLookahead;
        // Widths and depths are clamped to at least 1 when their feature is on and reported as 0
        // when it is off, e.g. laneOpenBeamWidth 0 with micro-beam on is recorded as 1.
        var result = new NfpCoreV2ControlledPlacementSummary
        {
            RequestedPieces = groups.Count,
            StructuralOrderMode = adaptiveTail
                ? "resume-best-partial+deterministic-adaptive-tail"
                : "resume-best-partial+deterministic-tail",
            DeterministicTailOrderMode = preferredOrder is { Count: > 0 } ? "preferred-order" : "legacy-ffd",
            AdaptiveTailWindowSize = adaptiveTail ? Math.Max(1, adaptiveTailWindowSize) : 0,
            TailLaneOpenMicroBeamEnabled = laneOpenMicroBeam,
            TailLaneOpenBeamWidth = laneOpenMicroBeam ? Math.Max(1, laneOpenBeamWidth) : 0,
            TailLaneOpenLookaheadEnabled = lookahead,
            TailLaneOpenLookaheadDepth = lookahead ? Math.Max(1, laneOpenLookaheadDepth) : 0,
            RightSuffixDestroyRebuildEnabled = rightSuffixDestroyRebuild
        };

        // Il seme: una posa per pezzo, nell'ordine del parziale.
        var seed = bestPartial.Placements
            .Where(p => p?.Piece != null)
            .GroupBy(PieceOf1)
            .Select(g => ClonePlacement(g.First()))
            .ToList();
        // Without bounds no lane or frontier can be computed, so the seed is returned unvalidated
        // and Finish is skipped, which leaves the traces and remaining-piece fields at their
        // defaults.
        if (boundsProvider is null)
        {
            // The early return bypasses the kernel check and the seed validation that run on the
            // normal path.
            result.Placements.AddRange(seed);
            result.PlacedPieces = seed.Count;
            result.Problem = "coda deterministica non avviata: ingombri del kernel non disponibili";
            result.TotalElapsedMs = overall.ElapsedMilliseconds;
            return result;
        }

        // preferredRanks keeps the first rank of a duplicated piece, e.g. order [A,B,A] gives A=0,
        // B=1; laneX, laneWidth, laneNextY and laneMembers are parallel lists indexed by lane
        // number.
        var scope = new ControlledPlacementScope
        {
            shouldStop = shouldStop,
            livePlacementApplied = livePlacementApplied,
            result = result,
            boundsProvider = boundsProvider,
            preferredRanks = (preferredOrder ?? Array.Empty<IsoPiece>())
                .Select((piece, rank) => (piece, rank))
                .GroupBy(x => x.piece)
                .ToDictionary(g => g.Key, g => g.First().rank),
            placedPieces = new HashSet<IsoPiece>(),
            restrictedSet = restrictedPieces is null ? null : new HashSet<IsoPiece>(restrictedPieces),
            strictSeedEjectedPieces = new HashSet<IsoPiece>(),
            groups = groups,
            laneX = new List<double>(),
            laneWidth = new List<double>(),
            laneNextY = new List<double>(),
            laneMembers = new List<List<ExperimentalKernelPlacement>>(),
            areaHeight = areaHeight,
            kernelValidator = kernelValidator,
            patch651BoundsNormalizationTrace = new List<string>(),
            gapMm = gapMm,
            missing = new List<(IsoPiece Piece, List<PreparedPolygon> Variants)>()
        };

        // Rescans every current placement on each call and returns 0 for an empty layout, so it
        // always reflects result.Placements after removals or rebuilds.
        double Frontier() => result.Placements
            .Select(boundsProvider)
            .Where(HasBounds3)
            .Select(RightOrZero2)
            .DefaultIfEmpty(0d)
            .Max();

        // Seme rigoroso: ogni posa deve reggere il kernel contro quelle gia' tenute; una posa
        // non valida esce dal seme e il suo pezzo torna alla coda.
        result.StrictSeedBeforePieces = seed.Count;
        // Measured over the whole seed before any ejection, so it is the reference used to detect
        // a shrinking frontier.
        result.StrictSeedReservedWidthBeforeMm = seed.Select(boundsProvider).Where(HasBounds1).Select(RightOrZero1).DefaultIfEmpty(0d).Max();
        // The tail would start one gap to the right of the seed; an empty seed starts at 0 with no
        // gap.
        result.StrictSeedTailOriginBeforeMm = seed.Count == 0 ? 0d : result.StrictSeedReservedWidthBeforeMm + gapMm;
        foreach (var placement in seed)
        {
            // Each placement is checked only against those kept before it, so when two seed
            // placements collide the earlier one stays and the later one is ejected.
            if (strictSeed && !scope.IsPlacementValid(placement, result.Placements, out _))
            {
                result.StrictSeedInvalidPlacements++;
                scope.strictSeedEjectedPieces.Add(placement.Piece);
                continue;
            }

            result.Placements.Add(placement);
            scope.placedPieces.Add(placement.Piece);
        }

        result.StrictSeedEjectedPieces = scope.strictSeedEjectedPieces.Count;
        result.StrictSeedEjectedNames = scope.strictSeedEjectedPieces.Count == 0
            ? "-"
            : string.Join(",", scope.strictSeedEjectedPieces.Select(PieceName2));
        // True only when the strict check actually ran and rejected nothing; with strictSeed off
        // it stays false even for a clean seed.
        result.StrictSeedHardValid = strictSeed && result.StrictSeedInvalidPlacements == 0;
        result.StrictSeedAfterPieces = result.Placements.Count;
        result.StrictSeedReservedWidthAfterMm = Frontier();
        result.StrictSeedTailOriginAfterMm = result.Placements.Count == 0 ? 0d : result.StrictSeedReservedWidthAfterMm + gapMm;
        // A drop of more than 0.05 mm counts as a reset, e.g. an origin of 120.5 before and 80.5
        // after ejection.
        result.StrictSeedOriginResetApplied = result.StrictSeedTailOriginAfterMm < result.StrictSeedTailOriginBeforeMm - 0.05;
        result.StrictSeedOriginResetReason = result.StrictSeedOriginResetApplied ? "frontiera-ridotta-da-espulsione" : "-";
        result.StrictSeedTrace = strictSeed
            ? $"seme={result.StrictSeedBeforePieces},non-validi={result.StrictSeedInvalidPlacements},tenuti={result.StrictSeedAfterPieces}," +
              $"R={result.StrictSeedReservedWidthBeforeMm:0.#}->{result.StrictSeedReservedWidthAfterMm:0.#}"
            : "-";

        // I mancanti: prima l'ordine preferito, poi l'area decrescente (first-fit decreasing).
        var pendingGroups = groups.Where(scope.IsPendingGroup).ToList();
        // CreateOrderKey supplies Index and Area for each pending group; ties on GroupRank fall to
        // larger area, and then to the original group index so the order is stable.
        scope.missing = pendingGroups
            .Select(scope.CreateOrderKey)
            .OrderBy(k => scope.GroupRank(pendingGroups[k.Index]))
            .ThenByDescending(k => k.Area)
            .ThenBy(k => k.Index)
            .Select(k => pendingGroups[k.Index])
            .ToList();
        // Ejected seed pieces re-enter the queue like any missing piece, and this counts how many
        // of them did.
        result.StrictSeedReturnedToTailPieces = scope.missing.Count(g => scope.strictSeedEjectedPieces.Contains(g.Piece));
        var missingAtStart = scope.missing.Count;
        var tailOrder = new List<string>();
        var unplaced = new List<(IsoPiece Piece, List<PreparedPolygon> Variants)>();
        var laneOpenTrace = new List<string>();
        var lookaheadTrace = new List<string>();
        // The tail is skipped entirely when too many pieces are missing, and Finish then reports
        // all of them as remaining.
        if (missingAtStart > maximumMissingPieces)
        {
            result.Problem = $"coda deterministica non avviata: mancanti={missingAtStart}, massimo={maximumMissingPieces}";
            return Finish();
        }

        // Falls back to the prepared bounds when the variant has no kernel bounds.
        Rect LocalBounds(PreparedPolygon variant) => variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;

        // La corsia che la posa sovrappone in larghezza, -1 se non ne sovrappone nessuna.
        int LaneOf(Rect bounds)
        {
            // Touching does not count as overlap: a lane spanning 100..150 and bounds spanning
            // 150..180 overlap by 0, which is not more than 0.001, so -1 is returned.
            var lane = scope.FindLaneIndex(bounds);
            return lane >= 0 &&
                   Math.Min(bounds.Right, scope.laneX[lane] + scope.laneWidth[lane]) - Math.Max(bounds.Left, scope.laneX[lane]) > 0.001
                ? lane
                : -1;
        }

        // Extends the matched lane to the union of its x extent and the new bounds, and raises its
        // next Y but never lowers it, e.g. a lane at x 100, width 50, nextY 40, given bounds
        // 95..160 with bottom 70 and gap 0.5, becomes x 95, width 65, nextY 70.5.
        void Commit(ExperimentalKernelPlacement placement, Rect bounds)
        {
            result.Placements.Add(placement);
            scope.placedPieces.Add(placement.Piece);
            var lane = LaneOf(bounds);
            if (lane >= 0)
            {
                var left = Math.Min(scope.laneX[lane], bounds.Left);
                var right = Math.Max(scope.laneX[lane] + scope.laneWidth[lane], bounds.Right);
                scope.laneX[lane] = left;
                scope.laneWidth[lane] = Math.Max(0d, right - left);
                // Next Y is capped at the area height, so a full lane still offers its top rows as
                // candidate heights.
                scope.laneNextY[lane] = Math.Min(areaHeight, Math.Max(scope.laneNextY[lane], bounds.Bottom + gapMm));
                scope.laneMembers[lane].Add(placement);
            }
            else
            {
                // Bounds that overlap no lane in width start a new lane of their own width.
                scope.laneX.Add(bounds.Left);
                scope.laneWidth.Add(bounds.Width);
                scope.laneNextY.Add(Math.Min(areaHeight, bounds.Bottom + gapMm));
                scope.laneMembers.Add(new List<ExperimentalKernelPlacement> { placement });
            }

            result.DeterministicTailAcceptedPieces++;
            tailOrder.Add(placement.Piece.Name);
            // Notification happens after the lane update, so listeners see the placement only once
            // it is committed.
            scope.NotifyLivePlacement(placement);
        }

        // Posa nelle corsie aperte, con le regole che TryPlaceFirst simula: x al bordo sinistro di
        // una corsia, quote in alto, in basso, sotto il prossimo Y della corsia e ai bordi dei suoi
        // pezzi. La griglia e' ordinata per frontiera prevista e quota; per ogni variante vale la
        // prima posa accettata. Si prova solo cio' che puo' stare sotto metricCeiling.
        bool TryLanePlacement(
            (IsoPiece Piece, List<PreparedPolygon> Variants) group,
            double frontier,
            double metricCeiling,
            out ExperimentalKernelPlacement? placement,
            out Rect placementBounds,
            out double placementMetric)
        {
            // Outputs are reset first so that a false return always carries a null placement and
            // empty bounds.
            placement = null;
            placementBounds = Rect.Empty;
            placementMetric = double.PositiveInfinity;
            if (scope.laneX.Count == 0)
                return false;

            var placementTop = double.PositiveInfinity;
            // Lane entries are sorted by EntryRight1 in descending order and only the first ten
            // are used as sources of candidate x and y positions.
            var lanes = Enumerable.Range(0, scope.laneX.Count)
                .Select(scope.LaneRight)
                .OrderByDescending(EntryRight1)
                .Select(EntryIndex1)
                .Take(10)
                .ToList();
            // For each variant only its first accepted candidate is tried, so the order
            // KernelWidth1 then KernelHeight1 decides which variants get their chance first.
            foreach (var variant in group.Variants.OrderBy(KernelWidth1).ThenBy(KernelHeight1))
            {
                var vb = LocalBounds(variant);
                // A variant taller than the area by more than 0.25 mm cannot fit at any height.
                if (vb.IsEmpty || vb.Height > areaHeight + 0.250001)
                    continue;

                // Clamping to 0 lets a variant that is slightly over height but within the
                // tolerance still be tried at the top.
                var maximumTop = Math.Max(0d, areaHeight - vb.Height);
                var xKeys = new SortedSet<long>();
                var yKeys = new SortedSet<long>();
                // Each top is clamped into [0, maximumTop], turned into an offset and quantized to
                // 0.1 mm keys so near-duplicates merge, e.g. top 12.34 with vb.Top 2 gives 103.4,
                // which rounds to key 103.
                void AddY(double top) => yKeys.Add((long)Math.Round((Math.Max(0d, Math.Min(maximumTop, top)) - vb.Top) * 10d));
                AddY(0d);
                AddY(maximumTop);
                foreach (var lane in lanes)
                {
                    // The only x positions tried align the variant's left edge with a lane's left
                    // edge.
                    xKeys.Add((long)Math.Round((scope.laneX[lane] - vb.Left) * 10d));
                    AddY(scope.laneNextY[lane]);
                    foreach (var memberBounds in scope.laneMembers[lane].Select(boundsProvider).Where(HasBounds4))
                    {
                        // These put the variant directly below a member, or directly above it,
                        // with one gap in between.
                        AddY(memberBounds.Bottom + gapMm);
                        AddY(memberBounds.Top - gapMm - vb.Height);
                    }
                }

                // Every x key is crossed with every y key, converted back to millimetre offsets
                // and sorted with PredictedRightOf and then OffsetYOf; at least one candidate is
                // always taken even when candidateLimit is 0.
                foreach (var (offsetX, offsetY) in xKeys
                             .SelectMany(_ => yKeys, MakeOffsetKey)
                             .Select(WithOffsetX)
                             .Select(WithOffsetY)
                             .Select(a => (a.qx, a.qy, a.ox, a.oy, predictedRight: Math.Max(frontier, a.ox + vb.Right)))
                             .OrderBy(PredictedRightOf)
                             .ThenBy(OffsetYOf)
                             .Select(OffsetOf)
                             .Take(Math.Max(1, candidateLimit)))
                {
                    var predicted = Math.Max(frontier, offsetX + vb.Right);
                    // Candidates are sorted by predicted frontier, so once one reaches the ceiling
                    // or the best metric so far, none of the later ones can do better and the scan
                    // stops.
                    if (predicted >= metricCeiling - 1e-6 || predicted > placementMetric + 1e-6 || scope.CheckTailDeadline())
                        break;

                    var candidate = new ExperimentalKernelPlacement
                    {
                        Piece = group.Piece,
                        OffsetX = offsetX,
                        OffsetY = offsetY,
                        RotationDeg = variant.RotationDeg
                    };
                    // TryAcceptAligned may return an adjusted placement and its real bounds, which
                    // is why the metric below uses the accepted bounds and not the predicted right
                    // edge.
                    if (!scope.TryAcceptAligned(candidate, vb, out var accepted, out var acceptedBounds))
                        continue;

                    var metric = Math.Max(frontier, acceptedBounds.Right);
                    // A strictly shorter frontier wins; on an equal frontier the placement that
                    // sits higher (smaller Top) wins.
                    if (metric < placementMetric - 1e-6 ||
                        (Math.Abs(metric - placementMetric) <= 1e-6 && acceptedBounds.Top < placementTop - 1e-6))
                    {
                        placement = accepted;
                        placementBounds = acceptedBounds;
                        placementMetric = metric;
                        placementTop = acceptedBounds.Top;
                    }
                    // Only the first accepted candidate of each variant is considered, even when
                    // it does not beat the best one.
                    break;
                }
            }

            // metricCeiling is the caller's best metric so far, so a later missing piece is chosen
            // only if it is strictly shorter than every earlier one.
            return placement != null && placementMetric < metricCeiling - 1e-6;
        }

        // Apertura di una corsia oltre la frontiera (ramo legacy): per ogni variante, le piu' strette
        // prima, la prima quota accettata in alto, al centro o in basso, con uno scarto in piu' se serve.
        List<(ExperimentalKernelPlacement Placement, Rect Bounds, bool Nfp)> CollectLaneOpenBranches(
            (IsoPiece Piece, List<PreparedPolygon> Variants) group,
            int maximumBranches)
        {
            var branches = new List<(ExperimentalKernelPlacement Placement, Rect Bounds, bool Nfp)>();
            // The new lane starts one gap past the current frontier, or at 0 on an empty layout.
            var laneLeft = result.Placements.Count == 0 ? 0d : Frontier() + gapMm;
            // Each variant yields at most one branch, and the scan stops at maximumBranches or at
            // the deadline.
            foreach (var variant in group.Variants.OrderBy(KernelWidth2).ThenBy(KernelHeight2))
            {
                if (branches.Count >= maximumBranches || scope.CheckTailDeadline())
                    break;
                var vb = LocalBounds(variant);
                if (vb.IsEmpty || vb.Height > areaHeight + 0.250001)
                    continue;

                var maximumTop = Math.Max(0d, areaHeight - vb.Height);
                var opened = false;
                // Extra start gaps of 0, 0.5 and 2 mm are tried in turn, and for each gap the
                // heights top, middle and bottom, until the kernel accepts one.
                foreach (var startGap in new[] { 0d, 0.5, 2d })
                {
                    foreach (var top in new[] { 0d, maximumTop * 0.5, maximumTop })
                    {
                        var candidate = new ExperimentalKernelPlacement
                        {
                            Piece = group.Piece,
                            OffsetX = laneLeft + startGap - vb.Left,
                            OffsetY = top - vb.Top,
                            RotationDeg = variant.RotationDeg
                        };
                        if (!scope.TryAcceptAligned(candidate, vb, out var accepted, out var acceptedBounds))
                            continue;
                        // Legacy branches carry Nfp=false so the caller can tell them apart in
                        // counters and traces.
                        branches.Add((accepted, acceptedBounds, false));
                        opened = true;
                        break;
                    }
                    if (opened)
                        break;
                }
            }

            return branches;
        }

        // Ramo NFP del micro-beam: contatti d'ingombro e di contorno con i pezzi piu' a destra;
        // TryAddNfpLaneCandidate tiene la posa accettata con la frontiera piu' corta.
        void AddNfpLaneBranch(
            (IsoPiece Piece, List<PreparedPolygon> Variants) group,
            List<(ExperimentalKernelPlacement Placement, Rect Bounds, bool Nfp)> branches)
        {
            var frontier = Frontier();
            // The candidate budget and the set of seen offsets are shared by all variants and
            // references, so early variants can use up the budget before later ones are tried.
            var candidateBudget = Math.Max(1, laneOpenNfpCandidateBudget);
            var seenOffsets = new HashSet<(long, long, long)>();
            var nfpLaneScore = double.PositiveInfinity;
            ExperimentalKernelPlacement? nfpLaneCandidate = null;
            var nfpLaneBounds = Rect.Empty;
            // Reference pieces are ordered by PlacedRight1 and then PlacedWidth, both descending,
            // and at least one is always taken.
            var references = result.Placements
                .Select(scope.WithBounds)
                .Where(PlacedHasBounds)
                .OrderByDescending(PlacedRight1)
                .ThenByDescending(PlacedWidth)
                .Take(Math.Max(1, laneOpenReferencePieces))
                .ToList();
            foreach (var variant in group.Variants.OrderBy(KernelWidth2).ThenBy(KernelHeight2))
            {
                var vb = LocalBounds(variant);
                if (vb.IsEmpty || vb.Height > areaHeight + 0.250001)
                    continue;

                foreach (var (reference, b) in references)
                {
                    if (candidateBudget <= 0 || scope.CheckTailDeadline())
                        break;
                    // Twelve bounding-box contacts per reference: three x positions (to the right
                    // with a gap, left-aligned, right-aligned) crossed with four y positions
                    // (top-aligned, bottom-aligned, below with a gap, above with a gap).
                    foreach (var offsetX in new[] { b.Right + gapMm - vb.Left, b.Left - vb.Left, b.Right - vb.Right })
                    foreach (var offsetY in new[] { b.Top - vb.Top, b.Bottom - vb.Bottom, b.Bottom + gapMm - vb.Top, b.Top - gapMm - vb.Bottom })
                        scope.TryAddNfpLaneCandidate(variant, offsetX, offsetY, group.Piece, frontier, ref candidateBudget, seenOffsets, ref nfpLaneScore, ref nfpLaneCandidate, ref nfpLaneBounds);

                    // Contour contacts need the prepared variant of the reference; without it only
                    // the box contacts above are tried.
                    var referenceVariant = scope.FindVariant(reference);
                    if (referenceVariant == null)
                        continue;
                    // Every downsampled moving point is placed onto every downsampled fixed point
                    // taken in layout coordinates, i.e. shifted by the reference offset.
                    foreach (var fixedPoint in Downsample(referenceVariant.OuterContour, 3))
                    foreach (var movingPoint in Downsample(variant.OuterContour, 3))
                        scope.TryAddNfpLaneCandidate(
                            variant,
                            fixedPoint.X + reference.OffsetX - movingPoint.X,
                            fixedPoint.Y + reference.OffsetY - movingPoint.Y,
                            group.Piece,
                            frontier,
                            ref candidateBudget,
                            seenOffsets,
                            ref nfpLaneScore,
                            ref nfpLaneCandidate,
                            ref nfpLaneBounds);
                }
            }

            // At most one NFP branch is added per lane opening: the best one kept by
            // TryAddNfpLaneCandidate.
            if (nfpLaneCandidate != null)
                branches.Add((nfpLaneCandidate, nfpLaneBounds, true));
        }

        // A missing piece leaves the queue in one of three ways: it is committed, it is moved to
        // unplaced, or the deadline stops the loop.
        while (scope.missing.Count > 0 && !scope.CheckTailDeadline())
        {
            // Prima le corsie aperte: il primo mancante, oppure (coda adattiva) il pezzo della
            // finestra che allunga meno la frontiera; a parita' vale l'ordine preferito.
            ExperimentalKernelPlacement? selected = null;
            var selectedBounds = Rect.Empty;
            var selectedIndex = -1;
            var selectedMetric = double.PositiveInfinity;
            // A window of 1 evaluates only the queue head; an adaptive window evaluates the first
            // N pieces.
            var window = adaptiveTail ? Math.Max(1, adaptiveTailWindowSize) : 1;
            var frontier = Frontier();
            // Example with window 3: if none of the first three fits, the scan goes on to the end
            // of the queue and counts one fallback full scan; if one fits, the scan stops at index
            // 3.
            for (var index = 0; index < scope.missing.Count && !scope.tailDeadlineReached; index++)
            {
                if (index == window)
                {
                    // Nessun pezzo della finestra entra nelle corsie: scansione completa prima di aprirne una.
                    if (!adaptiveTail || selected != null)
                        break;
                    result.AdaptiveTailFallbackFullScans++;
                }

                if (adaptiveTail)
                    result.AdaptiveTailEvaluatedPieces++;
                // Passing selectedMetric as the ceiling means ties keep the earlier piece, which
                // preserves the preferred order.
                if (TryLanePlacement(scope.missing[index], frontier, selectedMetric, out var lanePlacement, out var laneBounds, out var laneMetric))
                {
                    selected = lanePlacement;
                    selectedBounds = laneBounds;
                    selectedIndex = index;
                    selectedMetric = laneMetric;
                }
            }

            if (selected != null)
            {
                // Removed by index before Commit, because the queue is only updated here.
                scope.missing.RemoveAt(selectedIndex);
                if (adaptiveTail)
                {
                    result.AdaptiveTailSelectedPieces++;
                    // Counts the adaptive choices that match what the non-adaptive tail would have
                    // picked.
                    if (selectedIndex == 0)
                        result.AdaptiveTailLegacySelectedPieces++;
                }
                Commit(selected, selectedBounds);
                continue;
            }
            // After the deadline no lane is opened, and the pending pieces stay in the queue to be
            // reported as remaining.
            if (scope.tailDeadlineReached)
                break;

            // Nessuna corsia accoglie i mancanti: il primo apre una corsia nuova.
            var head = scope.missing[0];
            // When no open lane fits, the queue head is taken out to open a new lane, whatever the
            // window chose to evaluate.
            scope.missing.RemoveAt(0);
            var branches = CollectLaneOpenBranches(head, laneOpenMicroBeam ? Math.Max(1, laneOpenBeamWidth) : 1);
            // The NFP branch is only looked for with micro-beam on; TailLaneOpenLegacyBranches is
            // updated before it is added, so it counts legacy branches only.
            if (laneOpenMicroBeam && !scope.tailDeadlineReached)
            {
                result.TailLaneOpenEvents++;
                result.TailLaneOpenLegacyBranches += branches.Count;
                AddNfpLaneBranch(head, branches);
                result.TailLaneOpenNfpBranches += branches.Count(b => b.Nfp);
            }

            // Without the deadline, a piece that opens no lane goes to unplaced and is not
            // retried; with the deadline it is put back at the front of the queue so it is still
            // reported as missing.
            if (branches.Count == 0)
            {
                if (!scope.tailDeadlineReached)
                    unplaced.Add(head);
                else
                    scope.missing.Insert(0, head);
                continue;
            }

            // Branches are ranked by the frontier they would leave and then by height, e.g.
            // frontiers 300 and 310 put the 300 branch first.
            var beam = branches
                .OrderBy(b => Math.Max(frontier, b.Bounds.Right))
                .ThenBy(b => b.Bounds.Top)
                .Take(laneOpenMicroBeam ? Math.Max(1, laneOpenBeamWidth) : 1)
                .ToList();
            var chosen = beam[0];
            // Lookahead runs only when there are at least two branches to compare.
            if (lookahead && beam.Count > 1)
            {
                // Lookahead: ogni ramo e' seguito dai prossimi mancanti in corsie ombra; vince il ramo
                // che li posa tutti, poi quello con la frontiera piu' corta e meno corsie.
                var outlooks = beam
                    .Select(branch =>
                    {
                        // The lane index tells TryPlaceFirst whether the branch grows an existing
                        // lane or starts a shadow lane of its own.
                        var lane = LaneOf(branch.Bounds);
                        result.TailLaneOpenLookaheadEvaluations++;
                        return (Branch: branch, Outlook: scope.TryPlaceFirst(branch.Placement, branch.Bounds, lane >= 0, lane, result.TailLaneOpenLookaheadDepth));
                    })
                    .ToList();
                // After Fit and UsedMissingDepth, a narrower Width, fewer lanes, more
                // SamePieceVerticalGroups and a higher HeightMetric break ties in that order.
                var best = outlooks
                    .OrderByDescending(o => o.Outlook.Fit)
                    .ThenByDescending(o => o.Outlook.UsedMissingDepth)
                    .ThenBy(o => o.Outlook.Width)
                    .ThenBy(o => o.Outlook.LaneCount)
                    .ThenByDescending(o => o.Outlook.SamePieceVerticalGroups)
                    .ThenByDescending(o => o.Outlook.HeightMetric)
                    .First();
                // Counts every branch whose lookahead could not fit its future pieces, including
                // branches that lost anyway.
                result.TailLaneOpenLookaheadRejectedFuture += outlooks.Count(o => !o.Outlook.Fit);
                if (best.Outlook.Fit)
                    result.TailLaneOpenLookaheadAccepted++;
                chosen = best.Branch;
                // Traces are capped at 12 entries to keep the summary short.
                if (lookaheadTrace.Count < 12)
                    lookaheadTrace.Add($"{head.Piece.Name}:" + string.Join("/", outlooks.Select(o =>
                        $"{(o.Branch.Nfp ? "nfp" : "legacy")}={(o.Outlook.Fit ? "fit" : "no")},{o.Outlook.UsedMissingDepth},{o.Outlook.Width:0.#}")));
            }

            if (laneOpenMicroBeam)
            {
                // Local gain compares the chosen NFP branch with the best legacy branch, e.g.
                // legacy 320 mm against NFP 305 mm adds 15; with no legacy branch nothing is
                // added.
                var legacyMetric = branches.Where(b => !b.Nfp).Select(b => Math.Max(frontier, b.Bounds.Right)).DefaultIfEmpty(double.PositiveInfinity).Min();
                if (chosen.Nfp)
                {
                    result.TailLaneOpenNfpSelections++;
                    if (double.IsFinite(legacyMetric))
                        result.TailLaneOpenLocalGainMm += Math.Max(0d, legacyMetric - Math.Max(frontier, chosen.Bounds.Right));
                }
                else
                {
                    result.TailLaneOpenLegacySelections++;
                    // Counts openings where an NFP branch existed but a legacy branch was chosen.
                    if (branches.Any(b => b.Nfp))
                        result.TailLaneOpenNfpRejectedNoGain++;
                }
                if (laneOpenTrace.Count < 16)
                    laneOpenTrace.Add($"{head.Piece.Name}:{(chosen.Nfp ? "nfp" : "legacy")}@{chosen.Bounds.Right:0.#}");
            }

            // Commit adds the piece either to an existing lane or to a new one, depending on
            // LaneOf.
            Commit(chosen.Placement, chosen.Bounds);
        }

        // Any piece left in unplaced or still queued makes the layout incomplete, which skips both
        // post-passes below.
        var complete = result.Placements.Count == result.RequestedPieces;
        // The rebuild needs at least one lane, so a layout fully resumed from the seed with no
        // tail is not rebuilt.
        if (rightSuffixDestroyRebuild && complete && scope.laneX.Count > 0 && !scope.CheckTailDeadline())
            RebuildRightSuffix();
        if (complete && result.Placements.Count >= 2 && !scope.CheckTailDeadline())
            ReflowFrontierPair();
        return Finish();

        // Distrugge e ricostruisce la coda destra: i pezzi delle ultime corsie ripartono dalla parte
        // fissa, in piu' ordini, con un beam su TryExpandRightSuffixVariants; vince un layout completo,
        // valido e piu' corto.
        void RebuildRightSuffix()
        {
            // The rebuild has its own 18 s budget on top of the tail deadline.
            var suffixWatch = Stopwatch.StartNew();
            // The lanes are those with the largest right edge by EntryRight2, and at least one is
            // always taken.
            var suffixLanes = Enumerable.Range(0, scope.laneX.Count)
                .Select(scope.GetLaneRight)
                .OrderByDescending(EntryRight2)
                .Select(EntryIndex2)
                .Take(Math.Max(1, rightSuffixLaneCount))
                .ToList();
            // Only the rightmost members of those lanes are pulled out, up to
            // rightSuffixMaximumPieces; the other members stay in the fixed part.
            var suffixBaseline = suffixLanes
                .SelectMany(scope.GetLaneMembers)
                .OrderByDescending(scope.GetRight)
                .Take(Math.Max(1, rightSuffixMaximumPieces))
                .ToList();
            var suffixPieces = new HashSet<IsoPiece>(suffixBaseline.Select(PieceOf2));
            // The fixed part keeps its original order and is the common starting point of every
            // beam state.
            var fixedPlacements = result.Placements.Where(p => !suffixPieces.Contains(p.Piece)).ToList();
            // Gives each piece its position in the current layout, used to rebuild the layout's
            // own order.
            var baselineIndex = result.Placements.Select(PieceWithIndex).ToDictionary(IndexedPieceOf, IndexedPieceIndex);
            var baselineBounds = suffixBaseline.ToDictionary(PieceOf2, scope.BoundsOf);
            // Both the current frontier and the fixed part's frontier are passed to the expansion
            // so candidates can be judged against them.
            var suffixBaselineRight = Frontier();
            var fixedFrontier = fixedPlacements.Select(boundsProvider).Where(HasBounds9).Select(RightOrZero5).DefaultIfEmpty(0d).Max();
            result.RightSuffixFixedPieces = fixedPlacements.Count;
            result.RightSuffixPieces = suffixBaseline.Count;
            result.RightSuffixLaneCount = suffixLanes.Count;
            // The baseline length is also the starting best length, so a rebuild must beat it by
            // more than 0.05 mm to be adopted.
            result.RightSuffixBaselineLengthMm = scope.ComputeUsedLength();
            // Bundles the inputs for ComputeExperimentalScore and TryExpandRightSuffixVariants;
            // ExperimentalResult lets them update the candidate counters in the trace.
            var run = new PlacementRun
            {
                Groups = groups.Select(g => new NfpPieceVariantGroup { Piece = g.Piece, Variants = g.Variants }).ToList(),
                BoundsProvider = boundsProvider,
                KernelValidator = kernelValidator,
                PreparedProvider = scope.FindVariant,
                AreaHeight = areaHeight,
                GapMm = gapMm,
                ExperimentalResult = result
            };

            // Ordini della coda: quello del layout, poi per altezza, larghezza e area decrescenti.
            var suffixOrder = suffixBaseline.Select(PieceOf2).OrderBy(p => GetBaselineOrderIndex(baselineIndex, p)).ToList();
            // Orders with the same sequence of piece names count once, e.g. if sorting by height
            // gives the layout order, at most three distinct orders remain before the
            // rightSuffixMaximumOrders cap.
            var orders = new[]
                {
                    suffixOrder,
                    suffixOrder.OrderByDescending(p => GetBaselineHeight(baselineBounds, p)).ToList(),
                    suffixOrder.OrderByDescending(p => GetBaselineWidth(baselineBounds, p)).ToList(),
                    suffixOrder.OrderByDescending(p => GetBaselineArea(baselineBounds, p)).ToList()
                }
                .GroupBy(order => string.Join(">", order.Select(PieceName2)))
                .Select(g => g.First())
                .Take(Math.Max(1, rightSuffixMaximumOrders))
                .ToList();
            result.RightSuffixOrders = orders.Count;

            RightSuffixBeamState? bestState = null;
            var bestLength = result.RightSuffixBaselineLengthMm;
            foreach (var order in orders)
            {
                // Each order starts only while both the tail deadline and the 18 s rebuild budget
                // allow it.
                if (scope.CheckTailDeadline() || suffixWatch.ElapsedMilliseconds >= 18000)
                    break;
                result.RightSuffixBeamRuns++;
                // Each order starts from a single state: the fixed part, scored, with the whole
                // order still to place.
                var beam = new List<RightSuffixBeamState>
                {
                    new()
                    {
                        Placements = fixedPlacements.ToList(),
                        Remaining = order,
                        Trace = "-",
                        Score = ComputeExperimentalScore(run, fixedPlacements)
                    }
                };
                // Every round places the next piece of each incomplete state; complete states pass
                // through unchanged.
                while (beam.Any(HasRemaining) && !scope.CheckTailDeadline() && suffixWatch.ElapsedMilliseconds < 18000)
                {
                    var next = new List<RightSuffixBeamState>();
                    foreach (var state in beam)
                    {
                        if (IsComplete(state))
                        {
                            next.Add(state);
                            continue;
                        }

                        result.RightSuffixStatesExpanded++;
                        var piece = state.Remaining[0];
                        // A state whose next piece has no child drops out, so the beam can empty
                        // and end this order without a result.
                        foreach (var child in TryExpandRightSuffixVariants(run, state, suffixBaseline, suffixWatch, Math.Max(1, rightSuffixCandidateLimit), suffixBaselineRight, fixedFrontier, piece))
                        {
                            // Each child adds one placement and one step to the trace;
                            // NfpSelections counts children marked as NFP-like.
                            next.Add(new RightSuffixBeamState
                            {
                                Placements = [.. state.Placements, child.Placement],
                                Remaining = state.Remaining.Skip(1).ToList(),
                                Trace = $"{state.Trace}>{PieceName3(piece)}@{child.Bounds.Left:0.#},{child.Bounds.Top:0.#},{child.Placement.RotationDeg:0.#}{(child.NfpLike ? "/nfp" : string.Empty)}",
                                Score = child.Score,
                                NfpSelections = state.NfpSelections + (child.NfpLike ? 1 : 0)
                            });
                        }
                    }

                    // States with fewer pieces left come first, then lower StateScore1; states
                    // with the same trace are merged before cutting the beam to its width.
                    beam = next
                        .OrderBy(RemainingCount)
                        .ThenBy(StateScore1)
                        .GroupBy(s => s.Trace)
                        .Select(FirstStateOfGroup)
                        .Take(Math.Max(1, rightSuffixBeamWidth))
                        .ToList();
                }

                // Among complete states the one ranked first by StateScore2 is measured.
                var rebuilt = beam.Where(IsComplete).OrderBy(StateScore2).FirstOrDefault();
                if (rebuilt == null)
                    continue;
                // Set as soon as any order completes, even if the result is then invalid or not
                // shorter.
                result.RightSuffixComplete = true;
                // The completed layout is kept only if TryMeasureCompleteLayout succeeds and gives
                // its length.
                if (!scope.TryMeasureCompleteLayout(rebuilt.Placements, out var rebuiltLength))
                    continue;
                result.RightSuffixHardValid = true;
                // Requires a gain of more than 0.05 mm over the best so far, which starts at the
                // baseline.
                if (rebuiltLength < bestLength - 0.05)
                {
                    bestState = rebuilt;
                    bestLength = rebuiltLength;
                }
            }

            if (bestState != null)
            {
                // Only the placements are replaced; the lane lists keep their tail state, so the
                // lane trace in Finish describes the layout before the rebuild.
                result.Placements.Clear();
                result.Placements.AddRange(bestState.Placements);
                // Only the rebuilt suffix is notified, since the fixed placements have not moved.
                foreach (var placement in bestState.Placements.Skip(fixedPlacements.Count))
                    scope.NotifyLivePlacement(placement);
                result.RightSuffixSelected = "rebuild";
                result.RightSuffixNfpSelections = bestState.NfpSelections;
                result.StructuralOrderMode = "resume-best-partial+legacy-skyline+right-suffix-rebuild";
            }

            result.RightSuffixRebuiltLengthMm = bestLength;
            // Zero when no rebuild was adopted, because bestLength is still the baseline.
            result.RightSuffixGainMm = result.RightSuffixBaselineLengthMm - bestLength;
            result.RightSuffixElapsedMs = suffixWatch.ElapsedMilliseconds;
            result.RightSuffixTrace =
                $"corsie={result.RightSuffixLaneCount},pezzi={result.RightSuffixPieces},ordini={result.RightSuffixOrders}," +
                $"beam={result.RightSuffixBeamRuns}/{result.RightSuffixStatesExpanded},cand={result.RightSuffixValidCandidates}/{result.RightSuffixCandidates}," +
                $"L={result.RightSuffixBaselineLengthMm:0.#}->{bestLength:0.#}" +
                (bestState != null ? ",scelta=" + bestState.Trace : string.Empty);
        }

        // Le due pose piu' a destra vengono ricollocate insieme sotto la frontiera attuale:
        // CollectShiftCandidates per ciascuna, ValidatePair sulla coppia, ScoreLayout sceglie.
        void ReflowFrontierPair()
        {
            // The loop stops at 1440 tests, counted in scope, at the deadline, or when no pair
            // improves.
            var reflowBefore = scope.ComputeUsedLength();
            var reflowMoves = 0;
            var reflowTrace = new List<string>();
            while (scope.frontierPairReflowTests < 1440 && !scope.CheckTailDeadline())
            {
                // The pair is the two placements that come first by IndexedRight1 and then
                // IndexedWidth, both descending; each keeps its index in the layout.
                var pair = result.Placements
                    .Select(scope.CreateIndexedBounds)
                    .Where(IndexedHasBounds)
                    .OrderByDescending(IndexedRight1)
                    .ThenByDescending(IndexedWidth)
                    .Take(2)
                    .ToList();
                if (pair.Count < 2)
                    break;

                var frontierRight = pair.Max(IndexedRight2);
                // The higher index is removed first so the lower index stays valid; inserting back
                // in the opposite order restores both positions.
                var (first, second) = pair[0].Index < pair[1].Index ? (pair[0], pair[1]) : (pair[1], pair[0]);
                result.Placements.RemoveAt(second.Index);
                result.Placements.RemoveAt(first.Index);
                // If the other pieces already reach within 0.05 mm of the frontier, moving the
                // pair cannot shorten the layout and the search is skipped.
                var restRight = result.Placements.Select(boundsProvider).Where(HasBounds7).Select(RightOf3).DefaultIfEmpty(0d).Max();
                (ExperimentalKernelPlacement First, ExperimentalKernelPlacement Second, double Score)? best = null;
                if (restRight < frontierRight - 0.05)
                {
                    // Candidates must end at least 0.05 mm short of the current frontier; the
                    // limit passed to CollectShiftCandidates is 0.1 mm short.
                    var maximumRight = frontierRight - 0.1;
                    foreach (var firstCandidate in scope.CollectShiftCandidates(first.Placement, maximumRight, 240, 4))
                    {
                        if (firstCandidate.Bounds.Right >= frontierRight - 0.05)
                            continue;
                        // The first candidate is added for a moment so the second's candidates are
                        // collected around it, then taken out again.
                        result.Placements.Add(firstCandidate.Placement);
                        var secondCandidates = scope.CollectShiftCandidates(second.Placement, maximumRight, 240, 4);
                        result.Placements.RemoveAt(result.Placements.Count - 1);
                        foreach (var secondCandidate in secondCandidates)
                        {
                            if (secondCandidate.Bounds.Right >= frontierRight - 0.05 ||
                                !scope.ValidatePair(firstCandidate.Placement, secondCandidate.Placement))
                                continue;
                            // The lowest score wins; a later pair must beat it by more than 1e-6.
                            var score = scope.ScoreLayout([.. result.Placements, firstCandidate.Placement, secondCandidate.Placement]);
                            if (best is null || score < best.Value.Score - 1e-6)
                                best = (firstCandidate.Placement, secondCandidate.Placement, score);
                        }
                        if (scope.tailDeadlineReached)
                            break;
                    }
                }

                // Without an improving pair the original placements go back in place and the loop
                // ends.
                result.Placements.Insert(first.Index, best?.First ?? first.Placement);
                result.Placements.Insert(second.Index, best?.Second ?? second.Placement);
                if (best is null)
                    break;

                reflowMoves++;
                // Both moved placements are notified, and the next round works on the new
                // rightmost pair.
                scope.NotifyLivePlacement(best.Value.First);
                scope.NotifyLivePlacement(best.Value.Second);
                if (reflowTrace.Count < 8)
                    reflowTrace.Add($"{first.Placement.Piece.Name}+{second.Placement.Piece.Name}:{frontierRight:0.#}->{Frontier():0.#}");
            }

            result.FrontierPairReflowTrace =
                $"test={scope.frontierPairReflowTests},mosse={reflowMoves},L={reflowBefore:0.#}->{scope.ComputeUsedLength():0.#}" +
                (reflowTrace.Count == 0 ? string.Empty : ",trace=" + string.Join(">", reflowTrace));
        }

        NfpCoreV2ControlledPlacementSummary Finish()
        {
            // Based on placedPieces, which the rebuild leaves unchanged since it places the same
            // pieces.
            var remaining = groups.Where(g => !scope.placedPieces.Contains(g.Piece)).Select(GroupName).ToList();
            result.PlacedPieces = result.Placements.Count;
            result.RemainingPieces = remaining.Count == 0 ? "-" : string.Join(",", remaining);
            // Missing pieces count as a timeout only when the deadline was reached; otherwise they
            // are reported as a problem unless one is already set.
            result.TimedOut = scope.tailDeadlineReached && remaining.Count > 0;
            if (remaining.Count > 0 && !result.TimedOut && string.IsNullOrWhiteSpace(result.Problem))
                result.Problem = "nessuna posa della coda deterministica per " + result.RemainingPieces;

            // Conteggio difensivo come in RunControlledPlacement: ogni posa contro tutte le altre.
            result.InvalidPairs = 0;
            // Runs only on a complete layout; each placement is checked against a fresh list of
            // all the others, so a single overlap counts twice, once for each piece.
            if (result.PlacedPieces == result.RequestedPieces && kernelValidator is not null)
            {
                for (var i = 0; i < result.Placements.Count; i++)
                {
                    var others = result.Placements.Where((_, index) => index != i).ToList();
                    if (kernelValidator(result.Placements[i], others).IsInvalid)
                        result.InvalidPairs++;
                }
            }

            var finalBounds = result.Placements.Select(boundsProvider).Where(HasBounds11).ToList();
            if (finalBounds.Count > 0)
            {
                result.UsedLengthMm = scope.ComputeUsedLength();
                // Height is the span from the highest top to the lowest bottom among placements
                // with bounds.
                result.UsedHeightMm = Math.Max(0d, finalBounds.Max(BottomOf3) - finalBounds.Min(TopOf3));
                result.FrontierRightMm = finalBounds.Max(RightOf5);
            }

            result.PlacementOrder = string.Join(">", result.Placements.Select(PieceOf1).Select(PieceName1));
            result.DeterministicTailLaneCount = scope.laneX.Count;
            // Lanes are numbered from A1 in the order they were opened.
            result.DeterministicTailLaneTrace = scope.laneX.Count == 0
                ? "-"
                : string.Join(" | ", Enumerable.Range(0, scope.laneX.Count).Select(i =>
                    $"A{i + 1}:x={scope.laneX[i]:0.#}->{scope.laneX[i] + scope.laneWidth[i]:0.#},nextY={scope.laneNextY[i]:0.#},pieces={scope.laneMembers[i].Count}"));
            result.TailBoundsNormalizationTrace = scope.patch651BoundsNormalizationTrace.Count == 0
                ? "-"
                : string.Join(" | ", scope.patch651BoundsNormalizationTrace);
            result.TailLaneOpenNfpCandidates = scope.laneOpenNfpCandidates;
            result.TailLaneOpenNfpValidCandidates = scope.laneOpenNfpValidCandidates;
            result.TailLaneOpenTrace = laneOpenTrace.Count == 0 ? "-" : string.Join(">", laneOpenTrace);
            result.TailLaneOpenLookaheadTrace = lookaheadTrace.Count == 0 ? "-" : string.Join(" | ", lookaheadTrace);
            // Compares the pieces resumed from the seed, the pieces missing at the start, those
            // accepted by the tail and those left unplaced.
            result.StructuralOrderTrace =
                $"ripresa={result.StrictSeedAfterPieces}/{result.RequestedPieces};mancanti={missingAtStart};" +
                $"coda={result.DeterministicTailAcceptedPieces};corsie={scope.laneX.Count};non-posati={unplaced.Count};" +
                $"ordine-coda={(tailOrder.Count == 0 ? "-" : string.Join(">", tailOrder))}";
            result.TotalElapsedMs = overall.ElapsedMilliseconds;
            return result;
        }
    }
}
