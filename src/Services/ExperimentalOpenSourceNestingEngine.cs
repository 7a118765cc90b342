/*
 * Runs strip nesting in phases: DeepNest candidates first when enabled, then internal builders
 * whose complete, kernel-valid layouts compete through Offer. The shortest becomes the incumbent
 * in the shared NestingRunContext, which carries options, pieces, strip height and stopwatches for
 * every phase. Budget gives each phase a share of the time left before the normal deadline.
 * TryCompactCompleteKernelPlacements then shifts whole vertical corridors and single pieces,
 * keeping only kernel-validated moves that do not widen the layout. The compacted or else original
 * incumbent must pass strict finalization, and a stored external candidate can still win at that
 * point.
 */
using System.Diagnostics;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine : INestingEngine
{
    private sealed partial class NestingRunContext
    {
    /// <summary>
    /// Compacts a complete layout within a time budget and returns true only if the layout got more
    /// than 0.05 shorter. compactedPlacements is the working list whether or not anything moved, so
    /// the return value, not the list, tells whether anything was gained.
    /// </summary>
    internal bool TryCompactCompleteKernelPlacements(
        IReadOnlyList<ExperimentalKernelPlacement> source,
        double compactBudgetSeconds,
        string sourceName,
        out List<ExperimentalKernelPlacement> compactedPlacements,
        out string compactSummary)
    {
        // Moves are written in place into workingPlacements, the same list handed back through
        // compactedPlacements.
        var workingPlacements = ClonePlacements660E(source);
        compactedPlacements = workingPlacements;
        compactSummary = "PATCH 592 ANYTIME COMPLETE COMPACTION: attempted=no.";

        // Requires one placement per free piece, more than 0.05 s of budget and both kernel
        // delegates; otherwise nothing moves and false is returned.
        if (workingPlacements.Count != pieces.Count ||
            compactBudgetSeconds <= 0.05 ||
            options.KernelCandidateValidator == null ||
            options.KernelPlacementBoundsProvider == null)
        {
            compactSummary = "PATCH 592 ANYTIME COMPLETE COMPACTION: attempted=no, source=" + sourceName +
                ", motivo=non-completo-o-budget.";
            return false;
        }

        var compactWatch = Stopwatch.StartNew();
        // Baseline length and occupancy are measured before any move so the summary can report
        // before->after values.
        double beforeWidth = KernelWidthLocal(workingPlacements);
        var beforeOccupancy = KernelOccupancyLocal(workingPlacements);
        int compactTests = 0;
        int compactMoves = 0;
        int verticalMoves = 0;
        int compactCycles = 0;
        int totalCorridorTests = 0;
        int totalCorridorMoves = 0;
        int totalCorridorGroups = 0;
        Rect KernelBoundsAt(ExperimentalKernelPlacement p)
        {
            return options.KernelPlacementBoundsProvider!(p);
        }
        // Layout length is the largest right edge among non-empty bounds, or 0 when there are
        // none.
        double KernelWidthLocal(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            return placements
                .Select(KernelBoundsAt)
                .Where(b => !b.IsEmpty)
                .Select(b => b.Right)
                .DefaultIfEmpty(0d)
                .Max();
        }
        (double VerticalFill, double BandDensity) KernelOccupancyLocal(IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            // Used only for the summary, not for accepting moves. It splits the length into
            // vertical bands and averages two ratios per band: merged vertical coverage over strip
            // height, and covered area over band area.
            double width = KernelWidthLocal(placements);
            if (width <= 1.0 || height <= 1.0 || placements.Count == 0)
                return (0, 0);

            // Band width is 44% of the height clamped to 120..900. Height 1600 gives 704, so a
            // length of 2000 yields bands 0-704, 704-1408 and 1408-2000.
            double band = Math.Max(120d, Math.Min(900d, height * 0.44));
            int bandCount = Math.Max(1, (int)Math.Ceiling(width / band));
            double verticalSum = 0, densitySum = 0;
            for (int b = 0; b < bandCount; b++)
            {
                double left = b * band;
                double right = Math.Min(width, left + band);
                // Slivers 1 wide or less are skipped but still count in bandCount, so they pull
                // the averages down.
                if (right <= left + 1.0) continue;
                var intervals = new List<(double Top, double Bottom)>();
                double area = 0;
                foreach (var p in placements)
                {
                    var bb = KernelBoundsAt(p);
                    if (bb.IsEmpty) continue;
                    // The returned overlap is used as the piece's width inside the band; pieces
                    // overlapping by 0.25 or less are ignored.
                    double overlap = ComputeHorizontalOverlap654(bb, new Rect(left, 0, right - left, height));
                    if (overlap <= 0.25) continue;
                    double top = Math.Max(0, bb.Top);
                    double bottom = Math.Min(height, bb.Bottom);
                    if (bottom > top + 0.25) intervals.Add((top, bottom));
                    area += overlap * Math.Max(0, bottom - top);
                }
                double occupied = 0;
                if (intervals.Count > 0)
                {
                    // Sorted intervals merge when the next one starts within 0.5 of the current
                    // bottom: [0,300], [300.4,500] and [600,800] give 500 + 200 = 700 occupied.
                    intervals = intervals.OrderBy(i => i.Top).ThenBy(i => i.Bottom).ToList();
                    double currentTop = intervals[0].Top;
                    double currentBottom = intervals[0].Bottom;
                    for (int idx = 1; idx < intervals.Count; idx++)
                    {
                        var iv = intervals[idx];
                        if (iv.Top <= currentBottom + 0.5)
                        {
                            currentBottom = Math.Max(currentBottom, iv.Bottom);
                        }
                        else
                        {
                            occupied += Math.Max(0, currentBottom - currentTop);
                            currentTop = iv.Top;
                            currentBottom = iv.Bottom;
                        }
                    }
                    occupied += Math.Max(0, currentBottom - currentTop);
                }
                // Both ratios are clamped to 0..1 per band before averaging.
                verticalSum += Math.Max(0, Math.Min(1, occupied / height));
                densitySum += Math.Max(0, Math.Min(1, area / ((right - left) * height)));
            }
            return (verticalSum / bandCount, densitySum / bandCount);
        }
        // Every loop checks this, so compaction stops at the budget or on cancellation and keeps
        // moves already committed.
        bool HasTime()
        {
            return compactWatch.Elapsed.TotalSeconds < compactBudgetSeconds && !IsCancelled();
        }
        // Checks only the left, top and bottom borders, with 0.25 tolerance; the right side is
        // limited by the callers. The candidate is validated against all current placements except
        // the slot it would replace.
        bool IsValidMovedPlacement(ExperimentalKernelPlacement candidate, int replaceIndex, out Rect candidateBounds)
        {
            candidateBounds = KernelBoundsAt(candidate);
            if (candidateBounds.IsEmpty || candidateBounds.Left < -0.250001 || candidateBounds.Top < -0.250001 || candidateBounds.Bottom > height + 0.250001)
                return false;

            var others = workingPlacements.Where((_, idx) => idx != replaceIndex).ToList();
            return !options.KernelCandidateValidator!(candidate, others).IsInvalid;
        }
        // Each moved piece is validated against the whole proposed layout minus itself, so moved
        // pieces are also checked against each other's new positions.
        bool AllMovedPlacementsAreValid(IReadOnlyList<ExperimentalKernelPlacement> proposed, IReadOnlyList<int> movedIndexes)
        {
            foreach (int movedIndex in movedIndexes)
            {
                if (movedIndex < 0 || movedIndex >= proposed.Count) return false;
                var p = proposed[movedIndex];
                var bb = KernelBoundsAt(p);
                if (bb.IsEmpty || bb.Left < -0.250001 || bb.Top < -0.250001 || bb.Bottom > height + 0.250001) return false;
                var others = proposed.Where((_, idx) => idx != movedIndex).ToList();
                if (options.KernelCandidateValidator!(p, others).IsInvalid) return false;
            }
            return true;
        }
        // Shifts the whole group left by step as one unit, all or nothing. The layout may not grow
        // by more than 0.25 and every moved piece must pass the kernel; otherwise
        // workingPlacements stays untouched.
        bool TryRigidNeighborhoodLeftCompaction(IReadOnlyList<int> groupIndexes, double step)
        {
            if (groupIndexes.Count == 0 || step <= 0.05 || !HasTime()) return false;

            var proposed = ClonePlacements660E(workingPlacements);
            foreach (int idx in groupIndexes)
            {
                if (idx < 0 || idx >= proposed.Count) return false;
                var p = proposed[idx];
                proposed[idx] = new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX - step,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                };
            }

            // Test counters grow even when the move is then rejected.
            totalCorridorTests++;
            compactTests += groupIndexes.Count;
            if (KernelWidthLocal(proposed) > KernelWidthLocal(workingPlacements) + 0.250001) return false;
            if (!AllMovedPlacementsAreValid(proposed, groupIndexes)) return false;

            foreach (int idx in groupIndexes)
                workingPlacements[idx] = proposed[idx];

            totalCorridorMoves++;
            compactMoves += groupIndexes.Count;
            return true;
        }

        var widths = workingPlacements
            .Select(KernelBoundsAt)
            .Where(b => !b.IsEmpty)
            .Select(b => b.Width)
            .OrderBy(w => w)
            .ToList();
        // The upper median of bounding widths, or 100 when no bounds exist, sets the size of the
        // horizontal steps.
        double medianWidth = widths.Count == 0 ? 100d : widths[widths.Count / 2];
        // The base step is 24% of the median width clamped to 6..160. A median of 400 gives steps
        // 96, 48, 24, 1 and 0.5, tried coarsest first.
        double horizontalBase = Math.Max(6.0, Math.Min(160.0, medianWidth * 0.24));
        double[] horizontalSteps = {
            horizontalBase,
            Math.Max(4.0, horizontalBase * 0.5),
            Math.Max(2.0, horizontalBase * 0.25),
            1.0,
            0.5
        };
        // Vertical steps scale with height: height 1600 gives 70, 32 and 1.
        double[] verticalSteps = {
            Math.Max(4.0, Math.Min(70.0, height * 0.045)),
            Math.Max(2.0, Math.Min(32.0, height * 0.022)),
            1.0
        };

        // Scales pass counts with piece count. 300 pieces give sqrt(4) = 2, so 2 corridor cycles
        // and 4 sweep passes; 30 pieces give about 0.63, so 1 corridor cycle and 2 sweep passes.
        double compactMultiplier = Math.Sqrt(Math.Max(1, workingPlacements.Count) / 75.0);
        // Corridor width is clamped to 180..900 and the group step to 8..260. Height 1600 gives a
        // 704 band and steps 225.28, 112.64, 56.32 and 1.
        double corridorBand = Math.Max(180.0, Math.Min(900.0, height * 0.44));
        double groupBase = Math.Max(8.0, Math.Min(260.0, corridorBand * 0.32));
        double[] groupSteps = { groupBase, Math.Max(6.0, groupBase * 0.5), Math.Max(3.0, groupBase * 0.25), 1.0 };

        // Corridoi a bande verticali, scanditi da destra verso sinistra: ogni corridoio viene traslato rigidamente.
        int corridorCycles = Math.Max(1, Math.Min(3, (int)Math.Ceiling(compactMultiplier)));
        for (int corridorCycle = 0; corridorCycle < corridorCycles && HasTime(); corridorCycle++)
        {
            int corridorMovesThisCycle = 0;
            double currentWidth = KernelWidthLocal(workingPlacements);
            // The band count is recomputed each cycle from the current length, which earlier moves
            // may have shortened.
            int bandCount = Math.Max(1, (int)Math.Ceiling(currentWidth / corridorBand));

            for (int bandIndex = bandCount - 1; bandIndex >= 0 && HasTime(); bandIndex--)
            {
                double left = bandIndex * corridorBand;
                double bandRight = Math.Min(currentWidth, left + corridorBand);

                // Any piece whose bounds reach into the band belongs to the corridor, so a piece
                // spanning two bands moves with both corridors in turn.
                var corridor = workingPlacements
                    .Select((p, idx) => new { Index = idx, Bounds = KernelBoundsAt(p) })
                    .Where(a => !a.Bounds.IsEmpty)
                    .Where(a => a.Bounds.Right > left && a.Bounds.Left < bandRight)
                    .OrderByDescending(a => a.Bounds.Left)
                    .Select(a => a.Index)
                    .ToList();

                if (corridor.Count == 0) continue;

                // The largest step is tried first, and the first accepted step ends work on this
                // band.
                foreach (double step in groupSteps)
                {
                    if (!HasTime()) break;
                    if (TryRigidNeighborhoodLeftCompaction(corridor, step))
                    {
                        totalCorridorGroups++;
                        corridorMovesThisCycle++;
                        break;
                    }
                }
            }

            // A cycle with no corridor move ends corridor compaction early.
            if (corridorMovesThisCycle == 0) break;
        }

        // Sweep per singolo pezzo: prima verso sinistra, poi verso il bordo verticale più vicino.
        int sweepCycles = Math.Max(1, Math.Min(4, (int)Math.Ceiling(2 * compactMultiplier)));
        for (int pass = 0; pass < sweepCycles && HasTime(); pass++)
        {
            int passMoves = 0;
            // Pieces are visited from the rightmost left edge inward, larger area first on ties.
            // Indexes come from this snapshot while workingPlacements changes in place.
            var ordered = workingPlacements
                .Select((p, idx) => new { Placement = p, Index = idx, Bounds = KernelBoundsAt(p) })
                .Where(a => !a.Bounds.IsEmpty)
                .OrderByDescending(a => a.Bounds.Left)
                .ThenByDescending(a => a.Bounds.Width * a.Bounds.Height)
                .ToList();

            foreach (var item in ordered)
            {
                if (!HasTime()) break;
                int idx = item.Index;
                if (idx < 0 || idx >= workingPlacements.Count) continue;

                var current = workingPlacements[idx];
                var currentBounds = KernelBoundsAt(current);
                if (currentBounds.IsEmpty) continue;

                // The first horizontal step that passes validation without moving the right edge
                // outward is taken.
                foreach (double step in horizontalSteps)
                {
                    if (!HasTime()) break;
                    compactTests++;
                    var candidate = new ExperimentalKernelPlacement
                    {
                        Piece = current.Piece,
                        OffsetX = current.OffsetX - step,
                        OffsetY = current.OffsetY,
                        RotationDeg = current.RotationDeg
                    };

                    if (IsValidMovedPlacement(candidate, idx, out var candidateBounds) &&
                        candidateBounds.Right <= currentBounds.Right + 0.001)
                    {
                        workingPlacements[idx] = candidate;
                        compactMoves++;
                        passMoves++;
                        break;
                    }
                }

                if (!HasTime()) break;

                // Re-read because the horizontal move may have replaced the placement.
                current = workingPlacements[idx];
                currentBounds = KernelBoundsAt(current);
                // currentTop is the gap to the top edge and currentBottom the gap to the bottom
                // edge. The piece moves toward the smaller gap, where -1 means toward y = 0, and
                // ties also go toward y = 0.
                double currentTop = Math.Max(0, currentBounds.Top);
                double currentBottom = Math.Max(0, height - currentBounds.Bottom);
                int preferredDir = currentTop <= currentBottom ? -1 : 1;

                foreach (double step in verticalSteps)
                {
                    if (!HasTime()) break;
                    compactTests++;
                    var candidate = new ExperimentalKernelPlacement
                    {
                        Piece = current.Piece,
                        OffsetX = current.OffsetX,
                        OffsetY = current.OffsetY + preferredDir * step,
                        RotationDeg = current.RotationDeg
                    };

                    if (!IsValidMovedPlacement(candidate, idx, out var candidateBounds))
                        continue;
                    // A vertical move is rejected if it would push this piece past the current
                    // layout length by more than 0.25.
                    if (candidateBounds.Right > KernelWidthLocal(workingPlacements) + 0.250001)
                        continue;

                    workingPlacements[idx] = candidate;
                    compactMoves++;
                    verticalMoves++;
                    passMoves++;
                    break;
                }
            }

            compactCycles++;
            // A pass without moves ends the sweep, as does running out of time.
            if (passMoves == 0) break;
        }

        double afterWidth = KernelWidthLocal(workingPlacements);
        var afterOccupancy = KernelOccupancyLocal(workingPlacements);
        double safeSavings = Math.Max(0, beforeWidth - afterWidth);
        // Only a gain above 0.05 counts as success; smaller gains are reported as non-promosso in
        // the summary.
        bool compactResultIsValid = safeSavings > 0.05 && afterWidth + 0.05 < beforeWidth;

        compactedPlacements = workingPlacements;
        // fastV3Pilot may be null, which leaves first-complete-ms empty in the summary.
        compactSummary = $"PATCH 592 ANYTIME COMPLETE COMPACTION: attempted=si, source={sourceName}, " +
                         $"complete-candidates=1, first-complete-ms={fastV3Pilot?.FirstCompleteMilliseconds:0.###}, " +
                         $"budget={compactBudgetSeconds:0.###}s, tempo={compactWatch.Elapsed.TotalSeconds:0.###}s, " +
                         $"compact-cycles={compactCycles}, compact-tests={compactTests}, compact-moves={compactMoves}, " +
                         $"compact-corridor-tests={totalCorridorTests}, compact-corridor-moves={totalCorridorMoves}, compact-corridor-groups={totalCorridorGroups}, compact-vertical={verticalMoves}, compact-gain={safeSavings:0.###}, " +
                         $"L={beforeWidth:0.###}->{afterWidth:0.###} mm, fillY={beforeOccupancy.VerticalFill*100:0.#}%->{afterOccupancy.VerticalFill*100:0.#}%, " +
                         $"density={beforeOccupancy.BandDensity*100:0.#}%->{afterOccupancy.BandDensity*100:0.#}%, " +
                         $"hard-valid={(compactResultIsValid ? "si" : "non-promosso")}.";

        return compactResultIsValid;
    }
    }
}

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Nesting avanzato su striscia ad altezza fissa: minimizza la lunghezza usata.
    /// Con DeepNest attivo prova prima il percorso esterno (export job, runner, import SVG) e quello interno
    /// (anteprima 692/690 promossa dal 691); altrimenti, o se DeepNest non consegna un candidato, cerca con il motore
    /// interno (Fast V3, Core V2 con coda, costruttori 589/598/652-656), compatta il migliore e lo finalizza sul kernel.
    /// </summary>
    public ExperimentalNestingResult Nest(IsoDocument document, ExperimentalNestingOptions options)
    {
        // The result records the clearance even on early failures, clamped to be non-negative.
        var result = new ExperimentalNestingResult { MinimumRealDistanceMm = Math.Max(0.0, options?.MinimumRealDistanceMm ?? 0.0) };
        if (document == null || options == null)
        {
            result.Message = LocalizationService.T("Nesting avanzato: nessun documento da piazzare.");
            return result;
        }

        // Only unlocked pieces are placed; locked ones are passed only to the DeepNest export and
        // import.
        var pieces = document.Pieces.Where(p => p != null && !p.Locked).ToList();
        var lockedPieces = document.Pieces.Where(p => p != null && p.Locked).ToList();
        // PlacementArea dimensions win when positive; otherwise the document size is used.
        double height = document.PlacementArea?.HeightMm > 0 ? document.PlacementArea.HeightMm : document.Height;
        double originalWidth = document.PlacementArea?.WidthMm > 0 ? document.PlacementArea.WidthMm : document.Width;
        // Internal builders search up to the larger of the area width and the expandable width.
        double searchWidth = Math.Max(originalWidth, options.ExpandableAreaWidthMm);
        double gap = Math.Max(0.0, options.MinimumRealDistanceMm);
        // With the forced internal route, this prefix starts every message and the DeepNest branch
        // is skipped.
        string route = options.ForceMelteLorInternalRoute824
            ? $"PATCH 824 NESTING ROUTE: deepnest-skipped=si, reason=locked-constraints, locked-count={options.LockedConstraintCount824}, special-count={options.SpecialConstraintCount824}, engine=MelteLor-internal. "
            : string.Empty;

        // Exceptions from the diagnostic sink are swallowed, so logging cannot abort nesting.
        void Log(string message)
        {
            try { options.DiagnosticMessage?.Invoke(message); } catch { }
        }

        if (pieces.Count == 0 || height <= 1.0)
        {
            result.Message = route + LocalizationService.T("Nesting avanzato: nessun pezzo libero da piazzare o altezza materasso non valida.");
            return result;
        }
        if (options.KernelCandidateValidator == null || options.KernelPlacementBoundsProvider == null)
        {
            result.Message = route + LocalizationService.T("Nesting avanzato: kernel di validazione non disponibile.");
            return result;
        }
        var validator = options.KernelCandidateValidator;
        var boundsProvider = options.KernelPlacementBoundsProvider;

        // The incumbent length starts at infinity, so the first complete valid candidate always
        // qualifies on length.
        var ctx = new NestingRunContext
        {
            options = options,
            maxSeconds = Math.Max(0.0, options.MaxSeconds),
            stopwatch = Stopwatch.StartNew(),
            pieces = pieces,
            height = height,
            originalWidth = originalWidth,
            fastIncumbentLengthMm = double.PositiveInfinity,
            fastIncumbentPlacements = new List<ExperimentalKernelPlacement>(),
            fastIncumbentSource = "-",
            largeLayoutMode = options.LargeLayoutPieceThreshold > 0 && pieces.Count >= options.LargeLayoutPieceThreshold,
            rightEdgePiecesTrace = "-",
            rightEdgeMutationTrace = "-",
            lastPairMicroRepairTrace = "-",
            controlledStopwatch = Stopwatch.StartNew(),
            result = result
        };
        ctx.totalBudgetSeconds = ctx.maxSeconds;
        // The reserve is 10% of the budget, at least 1 s but at most 25%. A 20 s budget keeps 2 s,
        // so normal search ends at 18 s; a 2 s budget keeps 0.5 s and ends at 1.5 s.
        ctx.schedulerReserveSeconds = Math.Min(ctx.maxSeconds * 0.25, Math.Max(1.0, ctx.maxSeconds * 0.1));
        ctx.normalSearchDeadlineSeconds = Math.Max(0.0, ctx.maxSeconds - ctx.schedulerReserveSeconds);
        var run = new RunBudgetScope
        {
            context = ctx,
            mayUseCompletionOvertime = options.AllowCompletionOvertime,
            overtimeLimitSeconds = Math.Max(0, options.CompletionOvertimeMaximumSeconds),
            completionWatch = Stopwatch.StartNew(),
            branchWatch = Stopwatch.StartNew(),
            patch639LiveSink = options.LivePlacementApplied
        };
        // The legacy tail callback is wired only when a live placement sink exists.
        if (run.patch639LiveSink != null) run.patch639LegacyTailLiveCallback = run.PublishLegacyTailLivePlacement;
        // Le fasi di ricerca dividono il tempo fino alla scadenza normale; lo straordinario serve solo a completare.
        double Budget(double share) => ctx.maxSeconds > 0.0
            ? Math.Max(0.0, (ctx.normalSearchDeadlineSeconds - ctx.stopwatch.Elapsed.TotalSeconds) * share)
            : double.PositiveInfinity;

        var rotations = BuildAllowedRotations(options);
        // Preparation runs under ctx.IsTimeUp, and a piece without any valid variant ends the run
        // before any search.
        ctx.preparation = PolygonPreprocessor.Prepare(pieces, rotations, ctx.IsTimeUp);
        var variants = ctx.preparation.Variants.Where(v => v.IsValid).ToList();
        var missingVariants = pieces.Where(p => !variants.Any(v => ReferenceEquals(v.Piece, p))).Select(p => p.Name ?? "?").ToList();
        // Lists up to 12 missing pieces and 4 preparation problems; every missing name goes to
        // Unplaced.
        if (missingVariants.Count > 0)
        {
            result.Message = route + LocalizationService.T("Nesting avanzato: geometria non preparabile per alcuni pezzi.")
                + " PATCH 590 PREPARATION: missing=" + string.Join(",", missingVariants.Take(12)) + ", problems=" + string.Join(" | ", ctx.preparation.Problems.Take(4)) + ".";
            result.Unplaced.AddRange(missingVariants);
            return result;
        }

        // Lab summaries are only logged and do not affect placement.
        if (options.ExperimentalNestingLabEnabled)
        {
            Log(BuildSurfaceBlockShadowBuilderSummary(pieces, variants, height, gap));
            Log(BuildFullSurfaceAnchorShadow612Summary(pieces, variants, height, gap));
            Log(BuildFullSurfaceHybridRepair614Summary(pieces, variants, height, gap));
            Log(BuildBlockCorridorBuilderShadowSummary(pieces, variants, originalWidth, height));
        }

        // DeepNest: percorso esterno (job esportato, runner, import dello SVG risultato); senza candidato esterno
        // il percorso interno 692/690 promosso dal 691. Il motore interno MelteLor resta escluso solo se l'opzione lo chiede.
        bool deepNestPending = false;
        Dictionary<IsoPiece, ExperimentalPiecePlacement> externalFinal = null;
        bool externalStrict = false;
        double externalLength = 0.0, externalHeight = 0.0;
        string externalStrategy = string.Empty, externalMessage = string.Empty, externalSource = string.Empty;
        // Copies the stored external placements into the result and marks it successful; it is
        // called only after externalFinal has been set.
        ExperimentalNestingResult ApplyExternal()
        {
            result.Placements.Clear();
            foreach (var placement in externalFinal)
                result.Placements[placement.Key] = placement.Value;
            result.Success = true;
            result.UsedLengthMm = externalLength;
            result.UsedHeightMm = externalHeight;
            result.DeepNestExternalSourceFilePath = externalSource;
            result.StrategyName = externalStrategy;
            result.Message = externalMessage;
            return result;
        }

        if (options.DeepNestExternalImportEnabled && !options.ForceMelteLorInternalRoute824)
        {
            Log(BuildNestingBenchmarkExport658(document, pieces, rotations, originalWidth, height, searchWidth, gap,
                options.DeepNestExternalResultsFolder, options.DeepNestExternalResultFileFilter, options.DeepNestBorderToleranceMm, lockedPieces));
            // The runner gets the whole remaining time, not a Budget share.
            string bridgeSummary = DeepNestCoreRunnerBridge696.TryRunLatestJob696(
                Math.Max(0.0, ctx.maxSeconds - ctx.stopwatch.Elapsed.TotalSeconds), options.ShouldStopRequested);
            Log(bridgeSummary);
            bool stopCheckpoint = IsDeepNestStopCheckpointReady889(bridgeSummary);
            IReadOnlyList<ExperimentalKernelPlacement> externalPlacements = null;
            string externalCandidate = "-";
            // A result is imported when the bridge reports a completed result or a stop
            // checkpoint. At a checkpoint, the file filter comes from the bridge summary instead
            // of the options.
            if (IsDeepNestCompletedResultReady1044(bridgeSummary) || stopCheckpoint)
            {
                Log(BuildDeepNestResultImportPreview660(pieces, rotations, originalWidth, height, validator, boundsProvider,
                    out externalPlacements, out externalCandidate, out externalSource,
                    externalResultsFolderOverride669: options.DeepNestExternalResultsFolder,
                    deepNestBorderToleranceMm669: options.DeepNestBorderToleranceMm,
                    externalResultFileFilter670: stopCheckpoint ? ResolveDeepNestStopFastApplyFilter889(bridgeSummary) : options.DeepNestExternalResultFileFilter,
                    lockedObstacleBufferMm792: gap,
                    lockedObstaclePieces792: lockedPieces,
                    stopFastApply889: stopCheckpoint));
            }
            else
            {
                Log(BuildExternalSolverResultAnalyzer659(pieces, rotations, originalWidth, height, options.DeepNestExternalResultsFolder, options.DeepNestExternalResultFileFilter));
            }

            // Only an external set covering every free piece is used.
            if (externalPlacements != null && externalPlacements.Count == pieces.Count)
            {
                externalStrict = ctx.TryFinalizeStrictPlacements(externalPlacements, out externalLength, out externalHeight, out string strictFailure);
                // When strict finalization fails, the raw offsets are kept and length and height
                // are measured from bounds, so the candidate can still be applied as an unsafe
                // visual import.
                if (!externalStrict)
                {
                    result.Placements.Clear();
                    foreach (var p in externalPlacements)
                        result.Placements[p.Piece] = new ExperimentalPiecePlacement { OffsetX = p.OffsetX, OffsetY = p.OffsetY, RotationDeg = p.RotationDeg };
                    externalLength = ctx.GetLayoutLength(externalPlacements);
                    externalHeight = externalPlacements.Select(ctx.GetPlacementBounds).Where(b => !b.IsEmpty).Select(b => b.Bottom).DefaultIfEmpty(0.0).Max();
                }
                // The external layout is set aside from result.Placements, which is then cleared
                // so the internal search starts from an empty result.
                externalFinal = new Dictionary<IsoPiece, ExperimentalPiecePlacement>(result.Placements);
                result.Placements.Clear();
                // The strategy is marked unsafe when strict finalization failed or the candidate
                // text carries unsafe-visual=si.
                externalStrategy = !externalStrict || externalCandidate.IndexOf("unsafe-visual=si", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "PolygonDeepNestExternalUnsafeVisualImport744"
                    : "PolygonDeepNestExternalPostDocumentGate778";
                externalMessage = $"PATCH 779 DEEPNEST EXTERNAL CANDIDATE: strategy={externalStrategy}, strict-finalizer={(externalStrict ? "OK" : strictFailure)}, " +
                    $"L={externalLength:0.###} mm, file={FormatDeepNestExternalSourceFileForLog671(externalSource)}, candidate={externalCandidate}.";
                // With this option, a complete external candidate ends the run without any
                // internal search.
                if (options.DeepNestDisableInternalWhenExternalCandidate)
                    return ApplyExternal();
            }
            else if (!ctx.IsTimeUp())
            {
                // Without an external set, the 692 document-kernel preview is tried first. The 690
                // promotion preview runs only if 691 cannot build a candidate from it and time
                // remains.
                string internalSummary = DeepNestInternalDocumentKernelValidationEngine692.BuildPatch692DocumentKernelPreview(document, pieces, variants, searchWidth, height, gap);
                Log(internalSummary);
                if (!TryBuildDeepNestInternalTransactionalCandidate691(internalSummary, pieces, variants, out var internalPlacements, out double envelopeWidth, out double envelopeHeight, out string placementsJson, out string internalProblem)
                    && !ctx.IsTimeUp())
                {
                    internalSummary = DeepNestInternalShadowValidationEngine690.BuildPatch690PromotionPreview(document, pieces, variants, searchWidth, height, gap);
                    Log(internalSummary);
                    TryBuildDeepNestInternalTransactionalCandidate691(internalSummary, pieces, variants, out internalPlacements, out envelopeWidth, out envelopeHeight, out placementsJson, out internalProblem);
                }
                Log($"PATCH 691 DEEPNEST INTERNAL TRANSACTIONAL CANDIDATE: complete={(internalPlacements.Count == pieces.Count ? "si" : "no")}, problem={internalProblem}, json={placementsJson}.");
                // A complete internal DeepNest candidate is returned at once, bypassing Offer,
                // compaction and strict finalization.
                if (internalPlacements.Count == pieces.Count)
                {
                    foreach (var placement in internalPlacements)
                        result.Placements[placement.Key] = placement.Value;
                    result.Success = true;
                    result.UsedLengthMm = envelopeWidth;
                    result.UsedHeightMm = envelopeHeight;
                    result.StrategyName = "PolygonDeepNestInternalPostDocumentPreview691";
                    result.Message = $"PATCH 691 DEEPNEST INTERNAL CANDIDATE: strategy={result.StrategyName}, L={envelopeWidth:0.###} mm, json={placementsJson}.";
                    return result;
                }
            }
            // Pending means DeepNest ran but left no external candidate; it is used only in the
            // failure strategy name and message.
            deepNestPending = externalFinal == null;
        }

        // Motore interno: ogni candidato completo e valido sul kernel aggiorna l'incumbent (il piu' corto vince).
        var trace = new List<string>();
        // A candidate must cover every piece, be shorter than the incumbent by more than 0.001,
        // and pass ValidateFastPhysical653Final. Lengths are traced before those checks, so the
        // trace lists rejected candidates too. Example: an incumbent of 5000 rejects 4999.9995 and
        // accepts 4999.9.
        void Offer(string source, IReadOnlyList<ExperimentalKernelPlacement> placements)
        {
            if (placements == null || placements.Count != pieces.Count) return;
            double length = ctx.GetLayoutLength(placements);
            trace.Add($"{source}:L={length:0.#}");
            if (length >= ctx.fastIncumbentLengthMm - 0.001) return;
            if (!ValidateFastPhysical653Final(placements, validator, out string problem))
            {
                trace.Add(source + ":invalid(" + problem + ")");
                return;
            }
            ctx.UpdateFastIncumbent(placements, length, source);
        }

        if (options.FastV3PilotEnabled && !ctx.IsNormalSearchTimeUp())
        {
            // Budget shares the time up to the normal deadline: at 6 s elapsed with an 18 s
            // deadline, Budget(0.3) is 3.6 s, further capped by the option maximum.
            run.fastGuidedBudgetSeconds = Math.Min(options.FastV3PilotMaximumSeconds, Budget(0.3));
            var fastScope = new FastGuidedBudgetScope { fastGuidedWatch = Stopwatch.StartNew(), run = run };
            ctx.fastV3Pilot = FastNestingV3Pilot.Run(variants, height, gap, options.FastV3PilotMaximumSolutions, options.FastV3PilotHardValidationCount,
                run.fastGuidedBudgetSeconds, options.RandomSeed, boundsProvider, validator, fastScope.ShouldStop, Log);
            Log(FastNestingV3Pilot.BuildSummary(ctx.fastV3Pilot));
            Offer("fast-v3", ctx.fastV3Pilot.BestHardValidPlacements);
            ValidateFastBeamCandidatePromotion(ctx.fastV3Pilot, pieces, 0.0, height, boundsProvider, validator);
            // The beam candidate is offered only when the pilot reports it was added by the
            // promotion check.
            if (ctx.fastV3Pilot.NfpLitePromotionCandidateAdded)
                Offer("fast-beam", ctx.fastV3Pilot.NfpLiteBeamCandidatePlacements);
        }

        bool coreComplete = false;
        double coreLength = double.PositiveInfinity;
        if (!ctx.IsNormalSearchTimeUp())
        {
            // Core V2 gets 35% of the remaining normal time, capped by its option; a positive
            // piece limit restricts how many pieces it tries.
            run.accurateBudgetSeconds = Math.Min(options.CoreV2ControlledPlacementMaximumSeconds, Budget(0.35));
            run.completionWatch.Restart();
            int coreLimit = options.CoreV2ControlledPlacementPieceLimit > 0 ? Math.Min(options.CoreV2ControlledPlacementPieceLimit, pieces.Count) : pieces.Count;
            var core = NfpPlacementCoreV2.RunControlledPlacement(variants, searchWidth, height, coreLimit, run.ShouldStopAccurate, validator, boundsProvider, ctx.BuildNfpCoreV2SearchOptions());
            coreComplete = IsCompleteControlledCandidate654(core, pieces.Count);
            if (coreComplete)
            {
                Offer("core-v2", core.Placements);
                coreLength = core.UsedLengthMm;
                // Mutazioni del bordo destro: riordini e rotazioni dei pezzi che fissano la lunghezza.
                var fallback = new FallbackTimeout { fallbackStopwatch = Stopwatch.StartNew(), engine = ctx };
                int mutationRuns = 0;
                bool fallbackComplete = false;
                double fallbackLength = double.PositiveInfinity;
                // Each mutation seed reruns Core V2 on all pieces with a 15% share and also stops
                // when the fallback timer expires; incomplete runs are skipped.
                foreach (string seed in ctx.BuildRightEdgeMutationSeeds(core))
                {
                    if (ctx.IsNormalSearchTimeUp()) break;
                    mutationRuns++;
                    run.completionWatch.Restart();
                    run.accurateBudgetSeconds = Math.Min(options.CoreV2ControlledPlacementMaximumSeconds, Budget(0.15));
                    var mutated = NfpPlacementCoreV2.RunControlledPlacement(variants, searchWidth, height, pieces.Count,
                        () => fallback.IsExpired() || run.ShouldStopAccurate(), validator, boundsProvider, ctx.BuildNfpCoreV2SearchOptions(), seed);
                    if (!IsCompleteControlledCandidate654(mutated, pieces.Count)) continue;
                    fallbackComplete = true;
                    fallbackLength = Math.Min(fallbackLength, mutated.UsedLengthMm);
                    Offer("core-v2-mutation", mutated.Placements);
                }
                Log($"PATCH 506 RIGHT EDGE MUTATIONS: pieces={ctx.rightEdgePiecesTrace}, seeds={ctx.rightEdgeMutationTrace}.");
                // The comparison is logged only when the Fast V3 pilot ran.
                if (ctx.fastV3Pilot != null)
                    Log(BuildFastBeamSelectorComparison(ctx.fastV3Pilot, true, true, coreLength, mutationRuns > 0, fallbackComplete, fallbackComplete, fallbackLength));
            }
            else if (core.Placements.Count > 0 && !run.IsCompletionTimeUp())
            {
                // Parziale del Core V2: coda deterministica, poi accodamento sicuro a scadenza.
                run.bestPartial = core;
                run.branchWatch.Restart();
                // After the normal deadline, the tail uses the completion time left instead of a
                // 40% share.
                run.branchCompactBudgetSeconds = ctx.IsNormalSearchTimeUp() ? run.GetCompletionSecondsLeft() : Budget(0.4);
                var tail = run.ResumeBestPartialWithTail(pieces.Count);
                if (IsCompleteControlledCandidate654(tail, pieces.Count))
                    Offer("core-v2+tail", tail.Placements);
                // The tail result replaces core for the deadline append only if it is in reliable
                // structural mode and placed more pieces.
                var partialForAppend = IsReliableBestPartialStructuralMode654(tail) && tail.Placements.Count > core.Placements.Count ? tail : core;
                if (new SafeDeadlineAppendScope { run = run }.TryCompleteSafeDeadlineAppend(partialForAppend, out var appended, out string appendSummary))
                    Offer("core-v2+safe-append", appended.Placements);
                Log(appendSummary);
            }
        }

        // Costruttori alternativi, ciascuno con una quota del tempo rimasto.
        if (!ctx.IsNormalSearchTimeUp())
        {
            // Shares of 1/7, 1/6 and so on down to 1 of the time left give each builder an equal
            // slice when every one uses its full budget: 14 s left gives 2 s each.
            ctx.controlledStopwatch.Restart();
            ctx.controlledMaxSeconds = Budget(1.0 / 7.0);
            if (new CreaLikeSearchContext { context = ctx }.TryBuildCreaLikeGlobal(ctx.controlledMaxSeconds, out var crea, out _, out string creaSummary))
                Offer("crea-like-589", crea);
            Log(creaSummary);
        }
        if (!ctx.IsNormalSearchTimeUp())
        {
            if (ctx.TryBuildScaffoldFirstSurface(Budget(1.0 / 6.0), out var scaffold, out _, out string scaffoldSummary))
                Offer("scaffold-598", scaffold);
            Log(scaffoldSummary);
        }
        if (!ctx.IsNormalSearchTimeUp())
        {
            if (TryRunColumnBlockBuilder652(variants, pieces, searchWidth, height, Budget(1.0 / 5.0), validator, boundsProvider, out var column652, out string summary652))
                Offer("column-block-652", column652.Placements);
            Log(summary652);
        }
        if (!ctx.IsNormalSearchTimeUp())
        {
            if (TryRunFastPhysicalColumnBuilder653(variants, pieces, searchWidth, height, Budget(1.0 / 4.0), validator, boundsProvider, out var physical653, out string summary653))
                Offer("fast-physical-653", physical653.Placements);
            Log(summary653);
        }
        if (!ctx.IsNormalSearchTimeUp())
        {
            if (TryRunSurfaceCavityBuilder654(variants, pieces, searchWidth, height, Budget(1.0 / 3.0), validator, boundsProvider, out var cavity654, out string summary654))
                Offer("surface-cavity-654", cavity654.Placements);
            Log(summary654);
        }
        if (!ctx.IsNormalSearchTimeUp())
        {
            if (TryRunPairClusterBlockBuilder655(variants, pieces, searchWidth, height, Budget(0.5), validator, boundsProvider, out var cluster655, out string summary655))
                Offer("pair-cluster-655", cluster655.Placements);
            Log(summary655);
        }
        if (!ctx.IsNormalSearchTimeUp())
        {
            if (TryRunReferenceBlockRecipeBuilder656(variants, pieces, searchWidth, height, Budget(1.0), validator, boundsProvider, out var recipe656, out string summary656))
                Offer("reference-recipe-656", recipe656.Placements);
            Log(summary656);
        }

        // Joins every offered length and rejection, in order, for the result messages.
        string searchTrace = trace.Count == 0 ? "-" : string.Join(" | ", trace);
        // Without a complete internal incumbent, the stored external candidate is used if present;
        // otherwise the run fails and reports the candidate trace.
        if (ctx.fastIncumbentPlacements.Count != pieces.Count)
        {
            if (externalFinal != null)
                return ApplyExternal();
            result.StrategyName = deepNestPending ? "PolygonDeepNestExternalOnlyPending681" : string.Empty;
            result.Message = route + LocalizationService.T("Nesting avanzato: nessun candidato valido generato.")
                + $" PATCH 592 SELECTOR: candidates={searchTrace}, deepnest-pending={(deepNestPending ? "si" : "no")}, tempo={ctx.stopwatch.Elapsed.TotalSeconds:0.###}s.";
            return result;
        }

        // Compattazione anytime del migliore, poi finalizzazione strict sul kernel condiviso.
        var best = ClonePlacements660E(ctx.fastIncumbentPlacements);
        string bestSource = ctx.fastIncumbentSource;
        // Compaction may use 60% of the remaining budget, or unlimited time when no maximum was
        // set.
        double compactBudget = ctx.maxSeconds > 0.0 ? ctx.GetRemainingBudgetSeconds() * 0.6 : double.PositiveInfinity;
        bool compacted = ctx.TryCompactCompleteKernelPlacements(best, compactBudget, bestSource, out var compactedPlacements, out string compactSummary);
        Log(compactSummary);
        string failure = "-";
        double usedLength = 0.0, usedHeight = 0.0;
        // Compacted placements are finalized only if compaction reported a gain. If that fails,
        // the uncompacted best is finalized instead and the compact flag is cleared.
        bool finalized = compacted && ctx.TryFinalizeStrictPlacements(compactedPlacements, out usedLength, out usedHeight, out failure, true);
        if (!finalized)
        {
            compacted = false;
            finalized = ctx.TryFinalizeStrictPlacements(best, out usedLength, out usedHeight, out failure, true);
        }
        // && binds before ||. The external candidate wins when internal finalization failed, or
        // when it passed strict finalization and is at most 0.05 longer: external 4800 beats
        // internal 4799.96 but not 4790.
        if (externalFinal != null && (!finalized || externalStrict && externalLength <= usedLength + 0.05))
            return ApplyExternal();
        if (!finalized)
        {
            result.Placements.Clear();
            result.Message = route + LocalizationService.T("Nesting avanzato: il candidato migliore non supera la finalizzazione.")
                + $" PATCH 503 STRICT FINALIZER: source={bestSource}, failure={failure}, candidates={searchTrace}.";
            return result;
        }

        result.Success = true;
        result.UsedLengthMm = usedLength;
        result.UsedHeightMm = usedHeight;
        result.HasIntegratedPolygonCompaction = compacted;
        // The strategy name records the incumbent's source and whether compaction was kept.
        result.StrategyName = "PolygonOpenSource:" + bestSource + (compacted ? "+compact-592" : string.Empty);
        result.Message = route + $"PATCH 592 SELECTOR: strategy={result.StrategyName}, L={usedLength:0.###} mm, H={usedHeight:0.###} mm, " +
            $"pieces={pieces.Count}, boundary-repair={ctx.lastBoundaryRepairCount}, micro-repair={ctx.lastPairMicroRepairCount}, " +
            $"overtime={(ctx.completionOvertimeUsed ? "si" : "no")}, candidates={searchTrace}, tempo={ctx.stopwatch.Elapsed.TotalSeconds:0.###}s.";
        return result;
    }
}

/// <summary>
/// Single-method contract for nesting engines: a document and options go in, a nesting result comes
/// out.
/// </summary>
public interface INestingEngine
{
    ExperimentalNestingResult Nest(IsoDocument document, ExperimentalNestingOptions options);
}
