/*
 * Checks and repairs a placement layout against an external layout. It matches external SVG paths
 * to expected pieces, turns a residual overlap report into a diagnostic line, compares bounding
 * envelopes, and tries small moves that push an overlapping pair apart. Path matching pairs by
 * piece id first, then greedily by a geometric score in two passes, the second with a looser
 * threshold. The repair reads the pair named in a residual problem string and builds candidate
 * shifts for each step size. It screens them with a local check, fully validates at most eight of
 * the best, and applies the first that passes and keeps the envelope within strict tolerance.
 * Diagnostics and repair share the residual-string helpers, and the repair checks the caller's
 * stopwatch and timebox before each costly step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Builds one comma-separated diagnostic line for the pair named in a residual problem. It
    /// reports the overlap of the two kernel bounds, the overlap of their matched SVG bounds when
    /// both are known, and a suggested axis and step. Shorter strings are returned when the problem
    /// is blank or "-", when no pair can be parsed, or when either piece is not among the
    /// placements.
    /// </summary>
    private static string BuildResidualPairDiagnostic660K(
        string residualProblem,
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        IReadOnlyDictionary<string, ExternalPathMatch660> matchById)
    {
        if (string.IsNullOrWhiteSpace(residualProblem) || residualProblem == "-")
        {
            return "residual-pair=-";
        }

        var depth = ExtractResidualDepthMm660J(residualProblem);
        var reason = ExtractResidualReason660K(residualProblem);

        if (!TryExtractResidualPair660F(residualProblem, out var aName, out var bName))
        {
            return "residual-pair=non-rilevata,reason=" + reason + ",depth=" + depth.ToString("0.###", CultureInfo.InvariantCulture) + ",raw=" + SanitizeDiagnosticText658(residualProblem);
        }

        var ia = FindPlacementIndexByPieceName660F(placements, aName);
        var ib = FindPlacementIndexByPieceName660F(placements, bName);
        if (ia < 0 || ib < 0)
        {
            // Each index is -1 for a piece that was not found, so "placement-missing=3/-1" means
            // only the second name is absent.
            return "residual-pair=" + aName + "/" + bName + ",reason=" + reason + ",depth=" + depth.ToString("0.###", CultureInfo.InvariantCulture) + ",placement-missing=" + ia.ToString(CultureInfo.InvariantCulture) + "/" + ib.ToString(CultureInfo.InvariantCulture);
        }

        var a = boundsProvider(placements[ia]);
        var b = boundsProvider(placements[ib]);
        double exOverlap = 0d;
        double eyOverlap = 0d;
        // Overlap is the shared extent on each axis, clamped at zero. For example, A spanning x
        // 0..10 and B spanning x 8..20 gives 2. If either rect is empty, both values stay 0.
        if (!a.IsEmpty && !b.IsEmpty)
        {
            exOverlap = Math.Max(0d, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left));
            eyOverlap = Math.Max(0d, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
        }

        var svgPart = "svg-pair-bounds=-";
        // The SVG part is filled only when both names are keys in matchById; otherwise the
        // placeholder "svg-pair-bounds=-" is kept.
        if (matchById != null && matchById.TryGetValue(aName, out var ma) && matchById.TryGetValue(bName, out var mb))
        {
            var sa = ma.Path.BoundsMm;
            var sb = mb.Path.BoundsMm;
            var sx = Math.Max(0d, Math.Min(sa.Right, sb.Right) - Math.Max(sa.Left, sb.Left));
            var sy = Math.Max(0d, Math.Min(sa.Bottom, sb.Bottom) - Math.Max(sa.Top, sb.Top));
            svgPart = "svg-overlap=" + sx.ToString("0.###", CultureInfo.InvariantCulture) + "x" + sy.ToString("0.###", CultureInfo.InvariantCulture)
                + ",svgA=" + FormatRect660K(sa)
                + ",svgB=" + FormatRect660K(sb);
        }

        // The axis with the smaller overlap is suggested, and a tie picks X.
        var axis = exOverlap <= eyOverlap ? "X" : "Y";
        // The step is the smaller overlap plus depth + 0.05, with that addition never below 0.05.
        // For example, overlaps 2 x 0.4 with depth 0.1 give axis Y and step 0.4 + 0.15 = 0.55.
        var suggested = Math.Min(exOverlap, eyOverlap) + Math.Max(0.05d, depth + 0.05d);
        // When the reason contains FULLY-INSIDE (any case), the larger overlap is used instead;
        // the same example gives 2 + 0.15 = 2.15, while the axis stays Y.
        if (reason.IndexOf("FULLY-INSIDE", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            suggested = Math.Max(exOverlap, eyOverlap) + Math.Max(0.05d, depth + 0.05d);
        }

        return "residual-pair=" + aName + "/" + bName
            + ",reason=" + reason
            + ",depth=" + depth.ToString("0.###", CultureInfo.InvariantCulture)
            + ",kernel-overlap=" + exOverlap.ToString("0.###", CultureInfo.InvariantCulture) + "x" + eyOverlap.ToString("0.###", CultureInfo.InvariantCulture)
            + ",kernelA=" + FormatRect660K(a)
            + ",kernelB=" + FormatRect660K(b)
            + ",suggest-axis=" + axis
            + ",suggest-step~" + suggested.ToString("0.###", CultureInfo.InvariantCulture)
            + "," + svgPart;
    }

    /// <summary>
    /// Returns the text after "reason=" up to the next comma or semicolon, matched
    /// case-insensitively and with optional spaces around "=", then trims and sanitizes it. For
    /// example, "pair=A/B;reason=overlap,depth=0.2" gives "overlap". Returns "-" when the input is
    /// blank or has no reason.
    /// </summary>
    private static string ExtractResidualReason660K(string residualProblem)
    {
        if (string.IsNullOrWhiteSpace(residualProblem))
        {
            return "-";
        }

        var m = Regex.Match(
            residualProblem,
            @"reason\s*=\s*(?<r>[^,;]+)",
            RegexOptions.IgnoreCase);
        if (!m.Success)
        {
            return "-";
        }

        return SanitizeDiagnosticText658(m.Groups["r"].Value.Trim());
    }

    /// <summary>
    /// Returns the largest absolute value among the arguments, or 0 for a null or empty array; for
    /// example, (-3, 2) gives 3.
    /// </summary>
    private static double MaxAbs660K(params double[] values)
    {
        double best = 0d;
        if (values == null)
        {
            return best;
        }

        foreach (var v in values)
        {
            best = Math.Max(best, Math.Abs(v));
        }

        return best;
    }

    /// <summary>
    /// Formats the rect as "(left,top)-(right,bottom)" with at most three decimals and invariant
    /// culture, so the output does not depend on the machine's locale.
    /// </summary>
    private static string FormatRect660K(Rect r)
    {
        if (r.IsEmpty)
        {
            return "empty";
        }

        return "(" + r.Left.ToString("0.###", CultureInfo.InvariantCulture) + "," + r.Top.ToString("0.###", CultureInfo.InvariantCulture)
            + ")-(" + r.Right.ToString("0.###", CultureInfo.InvariantCulture) + "," + r.Bottom.ToString("0.###", CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Pairs each external path with at most one expected piece and each piece with at most one
    /// path. The first pass uses the path's PieceId; the later passes use GeometryMatchScore660B.
    /// The method sets MatchMode on the passed preview object. ToDictionary throws if two expected
    /// pieces share an id, compared case-insensitively.
    /// </summary>
    private static List<ExternalPathMatch660> MatchExternalPathsForPreview660(
        IReadOnlyList<ExternalSvgPath659> paths,
        IReadOnlyList<ExternalExpectedPiece659> expected,
        ExternalImportPreview660 preview)
    {
        var matches = new List<ExternalPathMatch660>();
        var expectedById = expected.ToDictionary(e => e.Id, StringComparer.OrdinalIgnoreCase);
        var usedExpected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedPaths = new HashSet<ExternalSvgPath659>();

        foreach (var path in paths)
        {
            // usedExpected.Add returns false for a repeated id, so the first path carrying an id
            // claims it and later paths with the same id are left for the geometry passes.
            if (!string.IsNullOrWhiteSpace(path.PieceId) && expectedById.TryGetValue(path.PieceId, out var exp) && usedExpected.Add(exp.Id))
            {
                matches.Add(new ExternalPathMatch660
                {
                    Path = path,
                    Expected = exp,
                    MatchMode = "id",
                    Score = 0
                });
                usedPaths.Add(path);
            }
        }

        if (matches.Count > 0)
        {
            preview.MatchMode = "id+geometry";
        }
        else
        {
            preview.MatchMode = "geometry";
        }

        // Remaining pieces and paths are recomputed before each pass because the previous pass has
        // marked more of them as used. Paths are ordered by area, largest first, and the later
        // stable sort by score keeps that order among equal scores.
        var remaining = expected.Where(e => !usedExpected.Contains(e.Id)).ToList();
        MatchExternalResidualPaths660B(
            paths.Where(p => !usedPaths.Contains(p)).OrderByDescending(p => p.AreaMm2).ToList(),
            remaining,
            usedPaths,
            usedExpected,
            matches,
            0.18,
            "geometry");

        // The second pass uses the looser threshold 0.245, and its matches carry their own mode
        // tag so they can be told apart from first-pass matches.
        remaining = expected.Where(e => !usedExpected.Contains(e.Id)).ToList();
        MatchExternalResidualPaths660B(
            paths.Where(p => !usedPaths.Contains(p)).OrderByDescending(p => p.AreaMm2).ToList(),
            remaining,
            usedPaths,
            usedExpected,
            matches,
            0.245,
            "geometry-recovery-660B");

        // The "+recovery660B" suffix is added only if the recovery pass actually produced at least
        // one match.
        if (matches.Any(m => string.Equals(m.MatchMode, "geometry-recovery-660B", StringComparison.OrdinalIgnoreCase)))
        {
            preview.MatchMode += "+recovery660B";
        }

        return matches;
    }

    /// <summary>
    /// Greedy assignment: every path/piece pair scoring at or below the threshold becomes a
    /// candidate, and candidates are taken from the lowest score up, skipping any whose path or
    /// piece is already used. The result need not be the best possible overall assignment. The
    /// caller's sets and match list are updated in place. The work grows with paths times pieces.
    /// </summary>
    private static void MatchExternalResidualPaths660B(
        List<ExternalSvgPath659> remainingPaths,
        List<ExternalExpectedPiece659> remainingExpected,
        HashSet<ExternalSvgPath659> usedPaths,
        HashSet<string> usedExpected,
        List<ExternalPathMatch660> matches,
        double threshold,
        string mode)
    {
        if (remainingPaths == null || remainingExpected == null || remainingPaths.Count == 0 || remainingExpected.Count == 0)
        {
            return;
        }

        var candidates = new List<(ExternalSvgPath659 Path, ExternalExpectedPiece659 Expected, double Score)>();
        foreach (var path in remainingPaths)
        {
            foreach (var expected in remainingExpected)
            {
                var score = GeometryMatchScore660B(path, expected, allowSwap: true);
                if (score <= threshold)
                {
                    candidates.Add((path, expected, score));
                }
            }
        }

        // OrderBy is a stable sort, so candidates with equal scores keep the path-then-piece order
        // in which they were built.
        foreach (var candidate in candidates.OrderBy(c => c.Score))
        {
            if (usedPaths.Contains(candidate.Path) || usedExpected.Contains(candidate.Expected.Id))
            {
                continue;
            }

            usedPaths.Add(candidate.Path);
            usedExpected.Add(candidate.Expected.Id);
            matches.Add(new ExternalPathMatch660
            {
                Path = candidate.Path,
                Expected = candidate.Expected,
                MatchMode = mode,
                Score = candidate.Score
            });
        }
    }

    /// <summary>
    /// Takes the lower of two scores, one with the expected width and height as given and one with
    /// them swapped. This lets a piece turned a quarter turn still match.
    /// </summary>
    private static double GeometryMatchScore660B(ExternalSvgPath659 path, ExternalExpectedPiece659 expected, bool allowSwap)
    {
        var direct = GeometryMatchScoreNoSwap660B(path.BoundsMm.Width, path.BoundsMm.Height, path.AreaMm2, path.PointCount, expected.WidthMm, expected.HeightMm, expected.AreaMm2, expected.PointCount);
        if (!allowSwap)
        {
            return direct;
        }

        var swapped = GeometryMatchScoreNoSwap660B(path.BoundsMm.Width, path.BoundsMm.Height, path.AreaMm2, path.PointCount, expected.HeightMm, expected.WidthMm, expected.AreaMm2, expected.PointCount);
        return Math.Min(direct, swapped);
    }

    /// <summary>
    /// Sums four error terms: the width and height differences, each relative to the larger value
    /// (divisor at least 1); the relative area difference weighted 0.22; the aspect-ratio
    /// difference weighted 0.05; and a point-count penalty. For example, a 100x50 path of area 4000
    /// against an expected 102x50 of area 4100 scores about 0.0196 + 0 + 0.0054 + 0.002 = 0.027,
    /// well inside 0.18.
    /// </summary>
    private static double GeometryMatchScoreNoSwap660B(double w, double h, double area, int pointCount, double ew, double eh, double earea, int expectedPointCount)
    {
        var dw = Math.Abs(w - ew) / Math.Max(1d, Math.Max(w, ew));
        var dh = Math.Abs(h - eh) / Math.Max(1d, Math.Max(h, eh));
        var da = Math.Abs(area - earea) / Math.Max(1d, Math.Max(area, earea));
        var ratio = Math.Abs((w / Math.Max(1d, h)) - (ew / Math.Max(1d, eh)));
        // The penalty is the relative point-count gap times 0.08; for example, 40 against 50
        // points gives 10/50 x 0.08 = 0.016. It is zero when either count is zero or negative.
        var pcPenalty = expectedPointCount <= 0 || pointCount <= 0 ? 0d : Math.Min(0.08d, Math.Abs(pointCount - expectedPointCount) / (double)Math.Max(pointCount, expectedPointCount) * 0.08d);
        return dw + dh + (da * 0.22d) + (ratio * 0.05d) + pcPenalty;
    }

    /// <summary>
    /// Builds new placement objects carrying the same Piece, offsets and rotation. Null entries and
    /// entries with a null Piece are dropped, so indices in the result can differ from those of the
    /// input.
    /// </summary>
    private static List<ExperimentalKernelPlacement> ClonePlacements660E(IReadOnlyList<ExperimentalKernelPlacement> placements)
    {
        var result = new List<ExperimentalKernelPlacement>();
        if (placements == null)
        {
            return result;
        }

        foreach (var p in placements)
        {
            if (p == null || p.Piece == null)
            {
                continue;
            }

            result.Add(new ExperimentalKernelPlacement
            {
                Piece = p.Piece,
                OffsetX = p.OffsetX,
                OffsetY = p.OffsetY,
                RotationDeg = p.RotationDeg
            });
        }

        return result;
    }

    /// <summary>
    /// Unions every non-empty bounds into one rect and reports its size and top-left corner. All
    /// four outputs stay 0 when the list or provider is null, or when every bounds is empty.
    /// </summary>
    private static void ComputePlacementEnvelope660E(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        out double width,
        out double height,
        out double minX,
        out double minY)
    {
        width = 0d;
        height = 0d;
        minX = 0d;
        minY = 0d;
        if (placements == null || boundsProvider == null)
        {
            return;
        }

        var env = Rect.Empty;
        foreach (var p in placements)
        {
            var b = boundsProvider(p);
            if (!b.IsEmpty)
            {
                env = env.IsEmpty ? b : Rect.Union(env, b);
            }
        }

        if (!env.IsEmpty)
        {
            width = env.Width;
            height = env.Height;
            minX = env.Left;
            minY = env.Top;
        }
    }

    /// <summary>
    /// Loose envelope check. The deltas are set before any early return, so callers can read them
    /// on every path. It returns "ok", a "missing" marker when either envelope has a non-positive
    /// side, or a "mismatch:" string with the numbers.
    /// </summary>
    private static string CheckEnvelopeCompatibility660E(
        double externalW,
        double externalH,
        double reconstructedW,
        double reconstructedH,
        out double deltaW,
        out double deltaH)
    {
        deltaW = Math.Abs(reconstructedW - externalW);
        deltaH = Math.Abs(reconstructedH - externalH);

        if (externalW <= 0d || externalH <= 0d)
        {
            return "external-envelope-missing";
        }

        if (reconstructedW <= 0d || reconstructedH <= 0d)
        {
            return "reconstructed-envelope-missing";
        }

        // Width tolerance is the larger of 80 and 3.5 %; height tolerance is the larger of 3 and 1
        // %. For external 2000x1600 this gives 80 and 16: a reconstructed 2050x1610 passes, but
        // 1800 wide fails with dW=200.
        var tolW = Math.Max(80d, externalW * 0.035d);
        var tolH = Math.Max(3d, externalH * 0.010d);

        var widthOk = deltaW <= tolW;
        var heightOk = deltaH <= tolH;
        // Besides the tolerance checks, the reconstruction also fails if its height exceeds
        // external plus tolerance, or if its width or height falls below 92 % of the external
        // value.
        var residualVerticalLeak = reconstructedH > (externalH + tolH) || reconstructedH < (externalH * 0.92d);
        var residualHorizontalLeak = reconstructedW < (externalW * 0.92d);

        if (widthOk && heightOk && !residualVerticalLeak && !residualHorizontalLeak)
        {
            return "ok";
        }

        return "mismatch:external=" + externalW.ToString("0.###", CultureInfo.InvariantCulture)
            + "x" + externalH.ToString("0.###", CultureInfo.InvariantCulture)
            + ",reconstructed=" + reconstructedW.ToString("0.###", CultureInfo.InvariantCulture)
            + "x" + reconstructedH.ToString("0.###", CultureInfo.InvariantCulture)
            + ",dW=" + deltaW.ToString("0.###", CultureInfo.InvariantCulture)
            + ",dH=" + deltaH.ToString("0.###", CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Strict check used after a targeted pair repair, with the same outputs and early returns as
    /// the loose check.
    /// </summary>
    private static string CheckTargetedRepairEnvelope660F(
        double externalW,
        double externalH,
        double reconstructedW,
        double reconstructedH,
        out double deltaW,
        out double deltaH)
    {
        deltaW = Math.Abs(reconstructedW - externalW);
        deltaH = Math.Abs(reconstructedH - externalH);

        if (externalW <= 0d || externalH <= 0d)
        {
            return "external-envelope-missing";
        }

        if (reconstructedW <= 0d || reconstructedH <= 0d)
        {
            return "reconstructed-envelope-missing";
        }

        // Strict targeted tolerance. The pair may move to avoid overlap, but it must immediately return
        // inside the original external rectangle envelope.
        var allowedMoveW = Math.Max(5d, externalW * 0.0025d);
        var allowedMoveH = Math.Max(2d, externalH * 0.0025d);
        // Width may be up to 2 below the external value and up to the move allowance above it;
        // height gets the same allowance both ways. For external 2000x1600 the allowances are 5
        // and 4, so the width must lie in 1998..2005 and the height in 1596..1604.
        var widthOk = reconstructedW >= (externalW - 2d) && reconstructedW <= (externalW + allowedMoveW);
        var heightOk = reconstructedH >= (externalH - allowedMoveH) && reconstructedH <= (externalH + allowedMoveH);

        if (widthOk && heightOk)
        {
            return "ok";
        }

        return "mismatch-strict:external=" + externalW.ToString("0.###", CultureInfo.InvariantCulture)
            + "x" + externalH.ToString("0.###", CultureInfo.InvariantCulture)
            + ",reconstructed=" + reconstructedW.ToString("0.###", CultureInfo.InvariantCulture)
            + "x" + reconstructedH.ToString("0.###", CultureInfo.InvariantCulture)
            + ",dW=" + deltaW.ToString("0.###", CultureInfo.InvariantCulture)
            + ",dH=" + deltaH.ToString("0.###", CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Tries to clear the overlap of the pair named in residualProblem by moving one or both pieces
    /// slightly. The caller's placements list changes only on success, when it returns true. Every
    /// exit sets trace to a status string with counters for later diagnosis. Returning false on a
    /// timebox leaves placements untouched.
    /// </summary>
    private static bool TryDeepNestMicroSeparationRepair660M(
        List<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        double stripHeightMm,
        double externalEnvelopeW,
        double externalEnvelopeH,
        string residualProblem,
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

        // Names are parsed from the residual string and looked up by piece name; any failure ends
        // the repair with a trace naming the cause.
        if (!TryExtractResidualPair660F(residualProblem, out var aName, out var bName))
        {
            trace = "pair-non-rilevata:" + residualProblem;
            return false;
        }

        var ia = FindPlacementIndexByPieceName660F(placements, aName);
        var ib = FindPlacementIndexByPieceName660F(placements, bName);
        if (ia < 0 || ib < 0)
        {
            trace = "pezzi-non-trovati:" + aName + "/" + bName;
            return false;
        }

        var a = boundsProvider(placements[ia]);
        var b = boundsProvider(placements[ib]);
        if (a.IsEmpty || b.IsEmpty)
        {
            trace = "bounds-vuoti:" + aName + "/" + bName;
            return false;
        }

        // Bounds centers decide which way each piece is pushed so that A and B move apart.
        var ca = new Point(a.Left + a.Width * 0.5d, a.Top + a.Height * 0.5d);
        var cb = new Point(b.Left + b.Width * 0.5d, b.Top + b.Height * 0.5d);

        // If A's center has the smaller or equal Y, A moves toward negative Y and B toward
        // positive Y; X works the same way. With equal centers, A always goes negative and B
        // positive.
        var dyA = ca.Y <= cb.Y ? -1d : 1d;
        var dyB = -dyA;
        var dxA = ca.X <= cb.X ? -1d : 1d;
        var dxB = -dxA;

        // Step sizes come from the reported overlap depth, and each step is tried with every move
        // shape below.
        var depth = ExtractResidualDepthMm660J(residualProblem);
        var microSteps = BuildMicroSeparationSteps660M(depth);

        var candidates = new List<ExternalRelaxRepairMove660I>();
        string firstReject = "-";

        // Each step queues up to eleven shapes, given as (index, dx, dy) tuples. They cover full
        // single-piece Y moves, a Y split with half per piece, half-step soft Y moves, X moves and
        // an X split, and diagonals with a quarter-step X part. AddPairCandidate660M may reject a
        // shape, and only the first rejection reason is kept in firstReject.
        foreach (var step in microSteps)
        {
            // Single-piece moves first: they usually preserve the global envelope better than moving both pieces.
            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + ":Y-away", step, new[]
            {
                (ia, 0d, dyA * step)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, bName + ":Y-away", step, new[]
            {
                (ib, 0d, dyB * step)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + "+" + bName + ":Y-split", step, new[]
            {
                (ia, 0d, dyA * step * 0.5d),
                (ib, 0d, dyB * step * 0.5d)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + ":Y-soft", step, new[]
            {
                (ia, 0d, dyA * step * 0.5d)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, bName + ":Y-soft", step, new[]
            {
                (ib, 0d, dyB * step * 0.5d)
            });

            // Horizontal alternatives for strips that have room horizontally but not usable vertically.
            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + ":X-away", step, new[]
            {
                (ia, dxA * step, 0d)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, bName + ":X-away", step, new[]
            {
                (ib, dxB * step, 0d)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + "+" + bName + ":X-split", step, new[]
            {
                (ia, dxA * step * 0.5d, 0d),
                (ib, dxB * step * 0.5d, 0d)
            });

            // Tiny diagonal moves.
            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + ":Yx", step, new[]
            {
                (ia, dxA * step * 0.25d, dyA * step)
            });

            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, bName + ":Yx", step, new[]
            {
                (ib, dxB * step * 0.25d, dyB * step)
            });

            // Each piece takes an eighth of the step in X and half in Y. Together the pair
            // separates by a full step in Y and a quarter step in X, the same as the single-piece
            // Yx move.
            AddPairCandidate660M(placements, boundsProvider, stripHeightMm, externalEnvelopeW, externalEnvelopeH, candidates, ref firstReject, aName + "+" + bName + ":Yx-split", step, new[]
            {
                (ia, dxA * step * 0.125d, dyA * step * 0.5d),
                (ib, dxB * step * 0.125d, dyB * step * 0.5d)
            });
        }

        // No shape survived for any step, so nothing is validated and the first rejection reason
        // is reported.
        if (candidates.Count == 0)
        {
            trace = "no-candidates pair=" + aName + "/" + bName + ",depth=" + depth.ToString("0.###", CultureInfo.InvariantCulture) + ",first-reject=" + firstReject;
            return false;
        }

        int localEvaluated = 0;
        int localValid = 0;
        int fullEvaluated = 0;
        string bestProblem = residualProblem;
        string bestMove = "initial";
        // The best depth starts at the reported depth, or at infinity when that is not positive,
        // so the first measured depth always replaces it. The best depth, problem and move feed
        // only the trace and do not choose the applied move.
        double bestDepth = (depth > 0d ? depth : double.PositiveInfinity);
        var localValidCandidates = new List<ExternalMicroSeparationCandidate660M>();

        // Local screening phase: every candidate gets the cheaper local check, and the timebox is
        // tested before each one.
        foreach (var move in candidates)
        {
            if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
            {
                trace = "local-timebox pair=" + aName + "/" + bName
                    + ",generated=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                    + ",local-eval=" + localEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",local-valid=" + localValid.ToString(CultureInfo.InvariantCulture)
                    + ",full-eval=" + fullEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",best-depth=" + bestDepth.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",best=" + bestMove
                    + ",problem=" + bestProblem;
                return false;
            }

            var localOk = ValidateMicroSeparationLocalCandidate660M(
                placements,
                move,
                kernelValidator,
                out var localProblem,
                out var localDepth,
                out var localMovedCount);

            localEvaluated++;
            if (localDepth < bestDepth)
            {
                bestDepth = localDepth;
                bestProblem = localProblem;
                bestMove = "local:" + move.PieceName + ",dx=" + move.Dx.ToString("0.###", CultureInfo.InvariantCulture) + ",dy=" + move.Dy.ToString("0.###", CultureInfo.InvariantCulture) + ",step=" + move.Step.ToString("0.###", CultureInfo.InvariantCulture) + ",dist=" + move.MoveLengthMm.ToString("0.###", CultureInfo.InvariantCulture);
            }

            if (localOk)
            {
                localValid++;
                localValidCandidates.Add(new ExternalMicroSeparationCandidate660M
                {
                    Move = move,
                    LocalDepthMm = localDepth,
                    LocalProblem = localProblem,
                    MovedCount = localMovedCount
                });
            }
        }

        if (localValidCandidates.Count == 0)
        {
            trace = "local-failed pair=" + aName + "/" + bName
                + ",generated=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                + ",local-eval=" + localEvaluated.ToString(CultureInfo.InvariantCulture)
                + ",local-valid=0"
                + ",best-depth=" + bestDepth.ToString("0.###", CultureInfo.InvariantCulture)
                + ",best=" + bestMove
                + ",problem=" + bestProblem
                + ",first-reject=" + firstReject;
            return false;
        }

        // Survivors are ranked by lowest local depth, then shortest move, then priority, and only
        // the top eight reach full validation.
        foreach (var local in localValidCandidates
                     .OrderBy(c => c.LocalDepthMm)
                     .ThenBy(c => c.Move.MoveLengthMm)
                     .ThenBy(c => c.Move.Priority)
                     .Take(8)
                     .ToList())
        {
            if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
            {
                trace = "full-timebox pair=" + aName + "/" + bName
                    + ",generated=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                    + ",local-eval=" + localEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",local-valid=" + localValid.ToString(CultureInfo.InvariantCulture)
                    + ",full-eval=" + fullEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",best-depth=" + bestDepth.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",best=" + bestMove
                    + ",problem=" + bestProblem;
                return false;
            }

            // Full validation runs on the candidate's own placement list, not on the caller's
            // placements.
            var ok = ValidateFastPhysical653FinalTimeboxed660G(
                local.Move.Placements,
                kernelValidator,
                previewStopwatch660G,
                previewTimeboxMs660G,
                out var problem,
                out var validationTimedOut);

            fullEvaluated++;

            // A timeout inside validation ends the whole repair at once, without trying the
            // remaining candidates.
            if (validationTimedOut)
            {
                trace = "validation-timebox pair=" + aName + "/" + bName
                    + ",generated=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                    + ",local-eval=" + localEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",local-valid=" + localValid.ToString(CultureInfo.InvariantCulture)
                    + ",full-eval=" + fullEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",best-depth=" + bestDepth.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",best=" + bestMove
                    + ",problem=" + bestProblem;
                return false;
            }

            // The candidate's depth is read from the validator's problem text and is used only to
            // update the trace.
            var candidateDepth = ExtractResidualDepthMm660J(problem);
            if (candidateDepth < bestDepth)
            {
                bestDepth = candidateDepth;
                bestProblem = problem;
                bestMove = "full:" + local.Move.PieceName + ",dx=" + local.Move.Dx.ToString("0.###", CultureInfo.InvariantCulture) + ",dy=" + local.Move.Dy.ToString("0.###", CultureInfo.InvariantCulture) + ",step=" + local.Move.Step.ToString("0.###", CultureInfo.InvariantCulture) + ",dist=" + local.Move.MoveLengthMm.ToString("0.###", CultureInfo.InvariantCulture);
            }

            // A physically valid candidate must also keep the layout's envelope within the strict
            // tolerance. A candidate that fails overwrites the best problem and move so the trace
            // shows why it was dropped, and the loop moves to the next one.
            if (ok)
            {
                var envW0 = 0d;
                var envH0 = 0d;
                var envMinX0 = 0d;
                var envMinY0 = 0d;
                ComputePlacementEnvelope660E(local.Move.Placements, boundsProvider, out envW0, out envH0, out envMinX0, out envMinY0);
                var envelopeDecision = CheckTargetedRepairEnvelope660F(
                    externalEnvelopeW,
                    externalEnvelopeH,
                    envW0,
                    envH0,
                    out var envDeltaW,
                    out var envDeltaH);

                if (!string.Equals(envelopeDecision, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    bestProblem = "hard-valid-but-envelope=" + envelopeDecision;
                    bestMove = "full:" + local.Move.PieceName + ",dx=" + local.Move.Dx.ToString("0.###", CultureInfo.InvariantCulture) + ",dy=" + local.Move.Dy.ToString("0.###", CultureInfo.InvariantCulture) + ",step=" + local.Move.Step.ToString("0.###", CultureInfo.InvariantCulture);
                    continue;
                }

                // The accepted candidate is copied into the caller's list. repairCount is at least
                // 1 even when the local check reported no moved pieces.
                CopyPlacements660I(local.Move.Placements, placements);
                repairCount = Math.Max(1, local.MovedCount);
                trace = "full-valid pair=" + aName + "/" + bName
                    + ",generated=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
                    + ",local-eval=" + localEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",local-valid=" + localValid.ToString(CultureInfo.InvariantCulture)
                    + ",full-eval=" + fullEvaluated.ToString(CultureInfo.InvariantCulture)
                    + ",move=" + local.Move.PieceName
                    + ",dx=" + local.Move.Dx.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",dy=" + local.Move.Dy.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",step=" + local.Move.Step.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",dist=" + local.Move.MoveLengthMm.ToString("0.###", CultureInfo.InvariantCulture)
                    + ",env=" + envW0.ToString("0.###", CultureInfo.InvariantCulture) + "x" + envH0.ToString("0.###", CultureInfo.InvariantCulture);
                return true;
            }
        }

        // Every fully validated candidate failed either validation or the envelope check, so the
        // caller's placements stay unchanged.
        trace = "failed pair=" + aName + "/" + bName
            + ",generated=" + candidates.Count.ToString(CultureInfo.InvariantCulture)
            + ",local-eval=" + localEvaluated.ToString(CultureInfo.InvariantCulture)
            + ",local-valid=" + localValid.ToString(CultureInfo.InvariantCulture)
            + ",full-eval=" + fullEvaluated.ToString(CultureInfo.InvariantCulture)
            + ",best-depth=" + bestDepth.ToString("0.###", CultureInfo.InvariantCulture)
            + ",best=" + bestMove
            + ",problem=" + bestProblem
            + ",first-reject=" + firstReject;
        return false;
    }
}
