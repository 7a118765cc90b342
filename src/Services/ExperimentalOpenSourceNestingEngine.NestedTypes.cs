/*
 * Supporting types and small helpers for the experimental nesting engine: plan and record holders
 * for layout strategies, diagnostic bins, results of importing external SVG layouts, repair moves,
 * and structs that carry mutable search state into helper methods. Most helpers follow one
 * pattern: they take a state struct by `ref`, check a candidate (finite, in range, within
 * tolerance, not yet seen) and append it to a collection inside the struct, so the caller sees the
 * change once the call returns. The repair helpers build trial placement lists and record only
 * those that stay inside the strip height and pass the envelope check, keeping the first rejection
 * reason for tracing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Picks the first bounds with a strictly positive width and height, checking kernel bounds,
    /// then collision bounds. An empty or zero-thickness rectangle is skipped, so a degenerate
    /// kernel box falls through to the collision box. The last fallback, `Bounds`, is returned
    /// without any check and may itself be empty.
    /// </summary>
    internal static Rect GetPositiveKernelBounds(PreparedPolygon polygon)
    {
        if (!polygon.KernelBounds.IsEmpty && polygon.KernelBounds.Width > 0.0 && polygon.KernelBounds.Height > 0.0) return polygon.KernelBounds;
        if (!polygon.CollisionBounds.IsEmpty && polygon.CollisionBounds.Width > 0.0 && polygon.CollisionBounds.Height > 0.0) return polygon.CollisionBounds;
        return polygon.Bounds;
    }

    /// <summary>
    /// Appends the vertical interval [y, y+h] to each column from `start` to `start+span-1` and
    /// re-sorts that column by interval start. Callers must keep `start+span` within the array
    /// length and have each list already created. Overlapping intervals are stored side by side,
    /// not merged.
    /// </summary>
    internal static void AddOccupiedRange1(List<Tuple<double, double>>[] occupied, int start, int span, double y, double h)
    {
        for (int c = start; c < start + span; c++) { occupied[c].Add(Tuple.Create(y, y+h)); occupied[c].Sort(delegate(Tuple<double,double> a, Tuple<double,double> b){return a.Item1.CompareTo(b.Item1);}); }
    }

    /// <summary>
    /// Same column-interval update as `AddOccupiedRange1`: adds [y, y+h] to columns `start` through
    /// `start+span-1` and keeps each column ordered by interval start.
    /// </summary>
    internal static void AddOccupiedRange2(List<Tuple<double, double>>[] occupied, int start, int span, double y, double h)
    {
        for (int c = start; c < start + span; c++) { occupied[c].Add(Tuple.Create(y, y+h)); occupied[c].Sort(delegate(Tuple<double,double> a, Tuple<double,double> b){return a.Item1.CompareTo(b.Item1);}); }
    }

    /// <summary>
    /// Same column-interval update as the two methods above, with the same bounds requirements on
    /// `start` and `span`.
    /// </summary>
    internal static void AddOccupiedRange3(List<Tuple<double, double>>[] occupied, int start, int span, double y, double h)
    {
        for (int c = start; c < start + span; c++) { occupied[c].Add(Tuple.Create(y, y+h)); occupied[c].Sort(delegate(Tuple<double,double> a, Tuple<double,double> b){return a.Item1.CompareTo(b.Item1);}); }
    }

    /// <summary>
    /// Builds one trial layout by applying every `(Index, Dx, Dy)` edit to a list from
    /// `ClonePlacements660E`, and adds it as a candidate only if all edits succeed. It is
    /// all-or-nothing: a bad index, a null piece or an out-of-strip edit returns at once and adds
    /// nothing. A rejection is written to `firstReject` only while it still holds "-", so the
    /// earliest reason survives across many calls.
    /// </summary>
    private static void TryAddRelaxRepairMove(string label, double step, (int Index, double Dx, double Dy)[] edits, ref RepairMoveContext context)
    {
        // A null or empty edit list yields no candidate and records no rejection.
        if (edits == null || edits.Length == 0) return;
        var moved = ClonePlacements660E(context.placements);
        // `distance` sums the length of each edit, while `totalDx`/`totalDy` sum the components.
        // For edits (3,4) and (0,-2): distance = 5 + 2 = 7, totalDx = 3, totalDy = 2.
        double distance = 0.0; double totalDx = 0.0; double totalDy = 0.0;
        foreach (var ed in edits)
        {
            if (ed.Index < 0 || ed.Index >= moved.Count) return;
            var m = moved[ed.Index]; if (m == null || m.Piece == null) return;
            // Builds a new placement instead of changing the copied one, keeping the same piece
            // and rotation with the offsets shifted.
            var n = new ExperimentalKernelPlacement { Piece = m.Piece, OffsetX = m.OffsetX + ed.Dx, OffsetY = m.OffsetY + ed.Dy, RotationDeg = m.RotationDeg };
            var nb = context.boundsProvider(n);
            // Allows 0.5 of slack on both strip edges. With a strip height of 1000, a bottom at
            // 1000.4 passes and one at 1000.6 is rejected. An empty bounds result is also
            // rejected.
            if (nb.IsEmpty || nb.Top < -0.5 || nb.Bottom > context.stripHeightMm + 0.5) { if (context.firstReject == "-") context.firstReject = $"height-reject:{m.Piece.Name},dx={ed.Dx:0.###},dy={ed.Dy:0.###},bounds={FormatRect660K(nb)}"; return; }
            moved[ed.Index] = n; distance += Math.Sqrt(ed.Dx*ed.Dx+ed.Dy*ed.Dy); totalDx += ed.Dx; totalDy += ed.Dy;
        }
        // The envelope is measured on the whole moved layout, not only on the edited pieces, so a
        // move that widens the overall extent can fail here even though each piece passed the
        // height test.
        ComputePlacementEnvelope660E(moved, context.boundsProvider, out var mw, out var mh, out var centerX, out var centerY);
        // Only the string status is used afterwards. The center values written by
        // `ComputePlacementEnvelope660E` are overwritten by this call's out arguments and are not
        // read again.
        string status = CheckTargetedRepairEnvelope660F(context.externalEnvelopeW, context.externalEnvelopeH, mw, mh, out centerY, out centerX);
        if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase)) { if (context.firstReject == "-") context.firstReject = "env-reject:" + label + ":" + status; return; }
        // `Priority` is the number of candidates already in the list, so candidates keep their
        // insertion order as priority (0, 1, 2, …).
        context.candidates.Add(new ExternalRelaxRepairMove660I{ Placements=moved, PieceName=label, Dx=totalDx, Dy=totalDy, Step=step, MoveLengthMm=distance, Priority=context.candidates.Count });
    }

    /// <summary>
    /// Wraps its loose arguments in a `RepairMoveContext` so `TryAddRelaxRepairMove` can update
    /// them through one `ref`.
    /// </summary>
    private static void AddPairCandidate660M(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        double stripHeightMm,
        double externalEnvelopeW,
        double externalEnvelopeH,
        List<ExternalRelaxRepairMove660I> candidates,
        ref string firstReject,
        string label,
        double step,
        (int Index, double Dx, double Dy)[] edits)
    {
        var context = new RepairMoveContext
        {
            placements = placements,
            boundsProvider = boundsProvider,
            stripHeightMm = stripHeightMm,
            externalEnvelopeW = externalEnvelopeW,
            externalEnvelopeH = externalEnvelopeH,
            candidates = candidates,
            firstReject = firstReject
        };
        TryAddRelaxRepairMove(label, step, edits, ref context);
        // The context is a struct copy, so the possibly updated rejection reason has to be copied
        // back into the caller's `ref` string. Without this, rejections would be lost.
        firstReject = context.firstReject;
    }

    /// <summary>
    /// Adds the unit direction of `p` to `context.result` unless a matching direction is already
    /// present. A zero vector has no direction and is ignored.
    /// </summary>
    private static void AddUniqueDirection(Point p, ref DirectionCollector context)
    {
        double length = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        if (length <= 0.0) return;
        // Rounding to 6 decimals plus the 1e-6 comparison makes parallel vectors of different
        // length collapse into one entry. (3,4) and (6,8) both become (0.6, 0.8), so only the
        // first is kept. Opposite vectors such as (-3,-4) stay distinct.
        double nx = Math.Round(p.X / length, 6);
        double ny = Math.Round(p.Y / length, 6);
        // The duplicate check scans the whole list each time, so cost grows with the number of
        // directions already collected.
        if (!context.result.Any(x => Math.Abs(x.X - nx) <= 1e-6 && Math.Abs(x.Y - ny) <= 1e-6))
            context.result.Add(new Point(nx, ny));
    }

    /// <summary>
    /// Unlike `GetPositiveKernelBounds`, this accepts any non-empty rectangle, including one with
    /// zero width or height.
    /// </summary>
    internal static Rect GetKernelBounds(PreparedPolygon polygon)
    {
        if (!polygon.KernelBounds.IsEmpty) return polygon.KernelBounds;
        if (!polygon.CollisionBounds.IsEmpty) return polygon.CollisionBounds;
        return polygon.Bounds;
    }

    /// <summary>
    /// One rotated pose of a piece, with the size and area used to rank variants.
    /// </summary>
    private sealed class FastPhysical653Variant
    {
        public required IsoPiece Piece { get; init; }
        public required string Name { get; init; }
        public required double RotationDeg { get; init; }
        public required Rect RawBounds { get; init; }
        public required double Width { get; init; }
        public required double Height { get; init; }
        public required double Area { get; init; }
    }

    private sealed class FastPhysical653Plan
    {
        public required string Name { get; init; }
        public required List<IsoPiece> Order { get; init; }
    }

    private sealed class PairCluster655Plan
    {
        public required string Name { get; init; }
        public required List<IsoPiece> Order { get; init; }
        public required double TargetBlockWidth { get; init; }
        public required int WindowSize { get; init; }
    }

    private sealed class ReferenceRecipe656Slot
    {
        public required IsoPiece Piece { get; init; }
        public required int BlockIndex { get; init; }
        public required double XBand { get; init; }
        public required double YBand { get; init; }
        public required string Anchor { get; init; }
        public required double Area { get; init; }
        public double RotationDeg { get; init; }
    }

    /// <summary>
    /// A record struct compares by value, so two keys match when they have equal `Piece` (by
    /// `IsoPiece`'s own equality) and the same `RotationDeg`. This makes it usable as a dictionary
    /// or set key.
    /// </summary>
    private readonly record struct ReferenceRecipe656Key(IsoPiece Piece, double RotationDeg);

    private sealed class ReferenceRecipe656Plan
    {
        public required string Name { get; init; }
        public required double TargetBlockWidth { get; init; }
        public required int BlockCount { get; init; }
        public required List<ReferenceRecipe656Slot> Slots { get; init; }
        public required int CandidateLimit { get; init; }
    }

    private sealed class ColumnBlock652Record
    {
        public required IsoPiece Piece { get; init; }
        public required string Name { get; init; }
        public required double Width { get; init; }
        public required double Height { get; init; }
        public required double Area { get; init; }
        public required double RotationDeg { get; init; }
    }

    private sealed class ColumnBlock652Plan
    {
        public required string Name { get; init; }
        public required List<IsoPiece> Order { get; init; }
        public required int Columns { get; init; }
        public required double AverageFillY { get; init; }
        public required double EstimatedLengthMm { get; init; }
        public required string Trace { get; init; }
    }

    /// <summary>
    /// Mutable per-piece record, settable after construction, so a pose's bounds and size can be
    /// filled in step by step.
    /// </summary>
    private sealed class SurfaceBlockShadowRecord
    {
        public IsoPiece Piece { get; set; } = null!;
        public Rect Bounds { get; set; }
        public double RotationDeg { get; set; }
        public double Area { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    private sealed class SurfaceBlockShadowGroup
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Area { get; set; }
        /// <summary>
        /// The member list is read-only as a reference but its contents are added to, while the
        /// group's totals are set separately by the code that fills it.
        /// </summary>
        public readonly List<SurfaceBlockShadowRecord> Members = new();
    }

    private sealed class CreaReferencePieceRecord
    {
        public IsoPiece Piece { get; init; } = null!;
        public Rect Bounds { get; init; }
        public double Area { get; init; }
        public double SlenderRatio { get; init; }
        /// <summary>
        /// Horizontal midpoint of `Bounds`. For Left = 100 and Width = 40, CenterX = 120.
        /// </summary>
        public double CenterX => Bounds.Left + Bounds.Width * 0.5;
    }

    private sealed class ExternalMicroSeparationCandidate660M
    {
        public ExternalRelaxRepairMove660I Move { get; set; } = new();
        public double LocalDepthMm { get; set; }
        public int MovedCount { get; set; }
        public string LocalProblem { get; set; } = "-";
    }

    /// <summary>
    /// Result of one relax/repair run over an imported layout: final placements, validity and
    /// timeout flags, envelope size and status, and counters for repairs and movement.
    /// </summary>
    private sealed class ExternalRelaxRepairState660I
    {
        public List<ExperimentalKernelPlacement> Placements { get; set; } = new();
        public bool HardValid { get; set; }
        public bool TimedOut { get; set; }
        public double EnvelopeWidthMm { get; set; }
        public double EnvelopeHeightMm { get; set; }
        public string EnvelopeStatus { get; set; } = "not-computed";
        public double Score { get; set; }
        public int RepairCount { get; set; }
        public double MovedDistanceMm { get; set; }
        public double ResidualDepthMm { get; set; }
        public string Problem { get; set; } = "-";
        /// <summary>
        /// Piece names are compared ignoring case, so "A1" and "a1" count as the same moved piece.
        /// </summary>
        public HashSet<string> MovedPieceNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string Trace { get; set; } = "-";
    }

    /// <summary>
    /// One candidate repair move. `Placements` holds the whole trial layout, and
    /// `Dx`/`Dy`/`MoveLengthMm` are totals over all edits, as filled in by `TryAddRelaxRepairMove`.
    /// </summary>
    private sealed class ExternalRelaxRepairMove660I
    {
        public List<ExperimentalKernelPlacement> Placements { get; set; } = new();
        public string PieceName { get; set; } = string.Empty;
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Step { get; set; }
        public double MoveLengthMm { get; set; }
        public double Priority { get; set; }
    }

    private sealed class ExternalExpectedPiece659
    {
        public int Index { get; set; }
        public string Id { get; set; } = string.Empty;
        public IsoPiece Piece { get; set; } = null!;
        public Rect SourceBoundsMm { get; set; }
        public List<Point> SourceContourMm { get; set; } = new();
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public double AreaMm2 { get; set; }
        public int PointCount { get; set; }
    }

    private sealed class ExternalSvgPath659
    {
        public string? PieceId { get; set; }
        public List<Point> PointsMm { get; set; } = new();
        public Rect BoundsMm { get; set; }
        public double AreaMm2 { get; set; }
        public int PointCount { get; set; }
    }

    private sealed class ExperimentalPlacementRepair660C
    {
        public required ExperimentalKernelPlacement Placement { get; init; }
        public double Dx { get; init; }
        public double Dy { get; init; }
        public double Penalty { get; init; }
        public double LengthGrowth { get; init; }
    }

    private sealed class ExternalPathMatch660
    {
        public required ExternalSvgPath659 Path { get; init; }
        public required ExternalExpectedPiece659 Expected { get; init; }
        public double Score { get; init; }
        public string MatchMode { get; init; } = "geometry";
    }

    private sealed class ExternalPlacementCandidate660
    {
        public required ExperimentalKernelPlacement Placement { get; init; }
        public double ShapeScoreMm { get; set; }
        public bool AmbiguousRotation { get; set; }
        public bool BufferPoseCorrectionApplied826 { get; set; }
        public double BufferPoseDx826 { get; set; }
        public double BufferPoseDy826 { get; set; }
    }

    private sealed class ExternalImportPreview660
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public int PathCount { get; set; }
        public int MatchedCount { get; set; }
        public int MissingCount { get; set; }
        public int UnknownPathCount { get; set; }
        public double ExternalEnvelopeWidthMm { get; set; }
        public double ExternalEnvelopeHeightMm { get; set; }
        public double EnvelopeWidthMm { get; set; }
        public double EnvelopeHeightMm { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double EnvelopeDeltaWidthMm { get; set; }
        public double EnvelopeDeltaHeightMm { get; set; }
        public int Rotation0Count { get; set; }
        public int Rotation180Count { get; set; }
        public int RotationOtherCount { get; set; }
        public int AmbiguousRotationCount { get; set; }
        public double MaxShapeScoreMm { get; set; }
        public int BufferPoseCorrectionCount826 { get; set; }
        public string MatchMode { get; set; } = "none";
        public bool HardValid { get; set; }
        public bool Importable { get; set; }
        public int MicroRepairCount { get; set; }
        public int LockedObstacleHitCount { get; set; }
        public List<string> MissingIds { get; set; } = new();
        public string EnvelopeStatus { get; set; } = "not-computed";
        /// <summary>
        /// Starts at positive infinity, meaning no gap has been measured yet. `CompactSummary`
        /// prints "-" while it stays non-finite.
        /// </summary>
        public double LockedObstacleMinGapMm { get; set; } = double.PositiveInfinity;
        public List<ExperimentalKernelPlacement>? CandidatePlacements { get; set; }
        public string MicroRepairTrace { get; set; } = "-";
        public string Problem { get; set; } = "-";

        /// <summary>
        /// Single-line diagnostic string with "si"/"no" flags and lengths to at most three
        /// decimals. Numbers in the interpolated holes use the current culture, while `lockedGap`
        /// is formatted with the invariant culture.
        /// </summary>
        public string CompactSummary =>
            $"{FileName}:importable={(Importable ? "si" : "no")},hard={(HardValid ? "si" : "no")},mode={MatchMode},paths={PathCount},matched={MatchedCount},missing={MissingCount},unknown={UnknownPathCount},repair={MicroRepairCount},lockedHit={LockedObstacleHitCount},lockedGap={(double.IsFinite(LockedObstacleMinGapMm) ? LockedObstacleMinGapMm.ToString("0.###", CultureInfo.InvariantCulture) : "-")},rot0={Rotation0Count},rot180={Rotation180Count},rotOther={RotationOtherCount},amb={AmbiguousRotationCount},shape={MaxShapeScoreMm:0.###},external={ExternalEnvelopeWidthMm:0.###}x{ExternalEnvelopeHeightMm:0.###},recon={EnvelopeWidthMm:0.###}x{EnvelopeHeightMm:0.###},env={EnvelopeStatus}";
    }

    private sealed class ExternalSolverFileAnalysis659
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public int PathCount { get; set; }
        /// <summary>
        /// The three counts are computed from the id lists. A null list counts as 0, so the summary
        /// never throws on a list that was cleared to null.
        /// </summary>
        public int MatchedCount => MatchedIds?.Count ?? 0;
        public int MissingCount => MissingIds?.Count ?? 0;
        public int DuplicateCount => DuplicateIds?.Count ?? 0;
        public int UnknownPathCount { get; set; }
        public string MatchMode { get; set; } = "none";
        public double EnvelopeWidthMm { get; set; }
        public double EnvelopeHeightMm { get; set; }
        public bool ValidForImport { get; set; }
        public List<string> MatchedIds { get; set; } = new();
        public List<string> MissingIds { get; set; } = new();
        public List<string> DuplicateIds { get; set; } = new();
        public string Problem { get; set; } = "-";
        public string GeometryToleranceNote { get; set; } = string.Empty;
        public string CompactSummary =>
            $"{FileName}:valid={(ValidForImport ? "si" : "no")},mode={MatchMode},paths={PathCount},matched={MatchedCount},missing={MissingCount},dup={DuplicateCount},unknown={UnknownPathCount},envelope={EnvelopeWidthMm:0.###}x{EnvelopeHeightMm:0.###}";
    }

    /// <summary>
    /// Scale factors and view-box origin for turning SVG user units into the engine's units.
    /// `Identity` applies scale 1 with origin at 0,0.
    /// </summary>
    private struct SvgScale659
    {
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double ViewBoxX { get; set; }
        public double ViewBoxY { get; set; }

        public static SvgScale659 Identity => new SvgScale659 { ScaleX = 1.0, ScaleY = 1.0, ViewBoxX = 0.0, ViewBoxY = 0.0 };
    }

    /// <summary>
    /// 2D affine matrix in SVG order (a b c d e f), standing for [[A, C, E], [B, D, F], [0, 0, 1]].
    /// </summary>
    private struct SvgMatrix659
    {
        public double A;
        public double B;
        public double C;
        public double D;
        public double E;
        public double F;

        public SvgMatrix659(double a, double b, double c, double d, double e, double f)
        {
            A = a;
            B = b;
            C = c;
            D = d;
            E = e;
            F = f;
        }

        public static SvgMatrix659 Identity => new SvgMatrix659(1.0, 0.0, 0.0, 1.0, 0.0, 0.0);

        public static SvgMatrix659 Translate(double x, double y) => new SvgMatrix659(1.0, 0.0, 0.0, 1.0, x, y);

        /// <summary>
        /// Builds the SVG `rotate(angle)` matrix with angle in degrees. `Rotate(90)` maps (1,0) to
        /// about (0,1), which appears clockwise on screen because SVG's y axis points down.
        /// </summary>
        public static SvgMatrix659 Rotate(double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            return new SvgMatrix659(cos, sin, -sin, cos, 0.0, 0.0);
        }

        /// <summary>
        /// Returns this × other, so a point run through the result gets `other` first and `this`
        /// second. `Translate(10,0).Multiply(Rotate(90))` rotates (1,0) to (0,1) and then moves it
        /// to (10,1).
        /// </summary>
        public SvgMatrix659 Multiply(SvgMatrix659 other)
        {
            return new SvgMatrix659(
                A * other.A + C * other.B,
                B * other.A + D * other.B,
                A * other.C + C * other.D,
                B * other.C + D * other.D,
                A * other.E + C * other.F + E,
                B * other.E + D * other.F + F);
        }

        /// <summary>
        /// Applies x' = A·x + C·y + E and y' = B·x + D·y + F. The translation terms are always
        /// added, so the method is meant for points, not direction vectors.
        /// </summary>
        public Point Transform(Point p)
        {
            return new Point(
                A * p.X + C * p.Y + E,
                B * p.X + D * p.Y + F);
        }
    }

    private sealed class DeepNestLockedObstacleRecord790
    {
        public string Id { get; set; } = string.Empty;
        public Rect Bounds { get; set; }
    }

    /// <summary>
    /// Diagnostic block of `Span` adjacent base blocks that totals piece area and bounding
    /// footprint against its capacity, then reports them through `Trace`.
    /// </summary>
    private sealed class MacroBlockDiagnosticBin
    {
        private readonly List<string> _names = new();
        /// <summary>
        /// Clamps span to at least 1 and width and height to at least 1.0, so `CapacityArea` is
        /// always positive. Span 2, width 300, height 1000 gives a capacity of 600000.
        /// </summary>
        public MacroBlockDiagnosticBin(int index, int span, double blockWidth, double materialHeight)
        { Index=index; Span=Math.Max(1,span); BlockWidth=Math.Max(1.0,blockWidth); MaterialHeight=Math.Max(1.0,materialHeight); CapacityArea=Span*BlockWidth*MaterialHeight; }
        public int Index { get; }
        public int Span { get; }
        public double BlockWidth { get; }
        public double MaterialHeight { get; }
        public double CapacityArea { get; }
        public double UsedArea { get; private set; }
        public double Fill { get; private set; }
        public double FootprintArea { get; private set; }
        public double FootprintFill { get; private set; }
        public int PieceCount => _names.Count;
        public int SmallCount { get; private set; }
        public int SlenderCount { get; private set; }
        public int LargeCount { get; private set; }
        public int CrossBlockCount { get; private set; }
        public double MaxWidth { get; private set; }
        public double WideShelfHeight { get; private set; }
        public void Add(string name, double area, bool small, bool slender, bool large, bool crossBlock, double width, double height)
        {
            // `Fill` uses true piece area, while `FootprintFill` uses each piece's box clamped to
            // the bin. A 700×1200 piece in a bin 600 wide and 1000 high adds 600×1000 to the
            // footprint.
            _names.Add(name); UsedArea += Math.Max(0.0,area); Fill=CapacityArea>0?UsedArea/CapacityArea:0.0;
            double w=Math.Min(Math.Max(0.0,width), Span*BlockWidth), h=Math.Min(Math.Max(0.0,height), MaterialHeight);
            FootprintArea += w*h; FootprintFill=CapacityArea>0?FootprintArea/CapacityArea:0.0;
            if(small)SmallCount++;if(slender)SlenderCount++;if(large)LargeCount++;if(crossBlock)CrossBlockCount++;
            // Heights add to `WideShelfHeight` for pieces that cross blocks or are wider than 62%
            // of the base width. With a base width of 300, that means pieces over 186 wide.
            MaxWidth=Math.Max(MaxWidth,Math.Max(0.0,width)); if(crossBlock || width>BlockWidth*0.62)WideShelfHeight+=Math.Max(0.0,height);
        }
        public string Trace(double materialHeight)
        {
            // Lists at most seven names and then a count of the rest. Ten members print seven
            // names followed by "+3".
            string names=_names.Count<=7?string.Join(",",_names):string.Join(",",_names.Take(7))+"+"+(_names.Count-7).ToString(CultureInfo.InvariantCulture);
            // Gives wide-shelf height as a percentage of the height passed in. When that height is
            // not positive, it gives the raw height instead.
            string wide=materialHeight>0?(WideShelfHeight/materialHeight*100.0).ToString("0.#",CultureInfo.InvariantCulture)+"%H":WideShelfHeight.ToString("0.#",CultureInfo.InvariantCulture);
            return $"B{Index}:span={Span},mat={Fill*100:0.#}%,foot={FootprintFill*100:0.#}%,pieces={PieceCount},large={LargeCount},small={SmallCount},slender={SlenderCount},cross={CrossBlockCount},maxW={MaxWidth:0.#},wideH={wide},members={names}";
        }
    }
    private sealed class Patch648BlockShadowItem
    {
        public required IsoPiece Piece { get; init; }
        public required string Name { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
        public double Area { get; init; }
        public double RotationDeg { get; init; }
        public double SlenderRatio { get; init; }
        public bool FitsHeight { get; init; }
        public bool IsSmall { get; set; }
        public bool IsLarge { get; set; }
        public bool IsSlender { get; set; }
        public bool IsWide { get; set; }
        public bool IsTall { get; set; }
    }

    /// <summary>
    /// Greedy packing bin used for block diagnostics. It tracks stacked height (`UsedY`) and area
    /// density, and places tall or slender pieces at its top and bottom edges.
    /// </summary>
    private sealed class Patch648BlockShadowBin
    {
        private readonly List<string> _names = new();

        public Patch648BlockShadowBin(int index, int span, double blockWidth, double materialHeight)
        {
            Index = index;
            Span = Math.Max(1, span);
            BaseBlockWidth = Math.Max(1.0, blockWidth);
            MaterialHeight = Math.Max(1.0, materialHeight);
            // Usable width is a whole number of base blocks. A span of 3 with a base width of 100
            // gives a width of 300.
            Width = Span * BaseBlockWidth;
        }

        public int Index { get; }
        public int Span { get; }
        public double BaseBlockWidth { get; }
        public double MaterialHeight { get; }
        public double Width { get; }
        public double UsedY { get; private set; }
        public double UsedArea { get; private set; }
        public int PieceCount => _names.Count;
        public int LargeCount { get; private set; }
        public int MediumCount { get; private set; }
        public int SmallCount { get; private set; }
        public int TopAnchors { get; private set; }
        public int BottomAnchors { get; private set; }
        public int InternalPieces { get; private set; }
        public int CrossBlockPieces { get; private set; }
        public double MaxPieceWidth { get; private set; }
        /// <summary>
        /// Both ratios are capped at 1.25, so an overfilled bin never reports more than 125%. They
        /// return 0 when a dimension is not positive.
        /// </summary>
        public double FillY => !(MaterialHeight > 0.0) ? 0.0 : Math.Min(1.25, UsedY / MaterialHeight);
        public double Density => !(Width > 0.0) || !(MaterialHeight > 0.0) ? 0.0 : Math.Min(1.25, UsedArea / (Width * MaterialHeight));

        /// <summary>
        /// Rejects pieces more than 0.25 wider than the bin. Otherwise a piece is accepted if
        /// either the stacked height or the area density stays within its limit. In strict mode the
        /// limits are 0.94 and 0.88, in loose mode 1.03 and 0.96.
        /// </summary>
        public bool CanAccept(Patch648BlockShadowItem item, bool allowLoose)
        {
            if (item.Width > Width + 0.250001) return false;
            // With a material height of 1000, a `UsedY` of 900 and a 100-high piece, the projected
            // fill is 1.0. That fails strict mode but passes loose mode, though strict mode can
            // still accept it if density is at most 0.88.
            double projectedFillY = ProjectedFillY(item);
            double projectedDensity = ProjectedDensity(item);
            double yLimit = allowLoose ? 1.03 : 0.94;
            double densityLimit = allowLoose ? 0.96 : 0.88;
            return projectedFillY <= yLimit || projectedDensity <= densityLimit;
        }

        public double ProjectedFillY(Patch648BlockShadowItem item)
        {
            // A piece taller than the material counts as exactly the material height, and a
            // negative height counts as 0. `Add` applies the same clamp, so projection and update
            // agree.
            double h = Math.Min(MaterialHeight, Math.Max(0.0, item.Height));
            return !(MaterialHeight > 0.0) ? 0.0 : (UsedY + h) / MaterialHeight;
        }

        public double ProjectedDensity(Patch648BlockShadowItem item)
        {
            // Area is clamped to one full bin, matching the clamp in `Add`.
            double area = Math.Min(Math.Max(0.0, item.Area), Width * MaterialHeight);
            return !(Width > 0.0) || !(MaterialHeight > 0.0) ? 0.0 : (UsedArea + area) / (Width * MaterialHeight);
        }

        // Apre un nuovo blocco (largo quanto serve al pezzo) con il primo pezzo dentro.
        public static Patch648BlockShadowBin Start(int index, Patch648BlockShadowItem item, double blockWidth, double materialHeight)
        {
            // Span rounds the piece width up to whole blocks. Width 250 with a block width of 100
            // gives a span of 3 (a bin 300 wide), and widths under 1 still give a span of 1.
            var bin = new Patch648BlockShadowBin(index, (int)Math.Ceiling(Math.Max(1.0, item.Width) / Math.Max(1.0, blockWidth)), blockWidth, materialHeight);
            bin.Add(item);
            return bin;
        }

        public void Add(Patch648BlockShadowItem item)
        {
            _names.Add(item.Name);
            double h = Math.Min(MaterialHeight, Math.Max(0.0, item.Height));
            UsedY += h;
            UsedArea += Math.Min(Math.Max(0.0, item.Area), Width * MaterialHeight);
            MaxPieceWidth = Math.Max(MaxPieceWidth, item.Width);
            // Each piece goes in exactly one size class. Small wins over large, and a piece that
            // is tall or wide counts as large even when not flagged large.
            if (item.IsSmall) SmallCount++;
            else if (item.IsLarge || item.IsTall || item.IsWide) LargeCount++;
            else MediumCount++;
            // In any bin with a span above 1, every piece counts as cross-block, not only the
            // pieces wider than one base block.
            if (item.Width > BaseBlockWidth + 0.250001 || Span > 1) CrossBlockPieces++;
            // Anchor pieces are those that are tall, slender, or at least half the material
            // height. All other pieces count as internal.
            bool anchorLike = item.IsTall || item.Height >= MaterialHeight * 0.50 || item.IsSlender;
            if (anchorLike)
            {
                // Anchors alternate between edges starting with the top: the first goes top, the
                // second bottom, the third top, because a tie goes to the top.
                if (TopAnchors <= BottomAnchors) TopAnchors++;
                else BottomAnchors++;
            }
            else
            {
                InternalPieces++;
            }
        }

        public string Trace()
        {
            // Shows "-" for an empty bin and truncates after seven names, as in
            // `MacroBlockDiagnosticBin.Trace`.
            string names = _names.Count == 0 ? "-" : _names.Count <= 7 ? string.Join(",", _names) : string.Join(",", _names.Take(7)) + "+" + (_names.Count - 7).ToString(CultureInfo.InvariantCulture);
            return $"B{Index}:x-span={Span},w={Width:0.#},fillY={FillY * 100.0:0.#}%,dens={Density * 100.0:0.#}%,pieces={PieceCount},L/M/S={LargeCount}/{MediumCount}/{SmallCount},top={TopAnchors},bottom={BottomAnchors},internal={InternalPieces},cross={CrossBlockPieces},maxW={MaxPieceWidth:0.#},members={names}";
        }
    }

    // Classi di appoggio del compilatore recuperate dall'output compilato: StatelessLambdas.Instance tiene le lambda
    // senza cattura, MacroBlockItem/RecordWithItem/ItemOverlap/VariantWithBounds/IndexedBounds/PieceFootprint/IndexedPlacementBounds
    // sono i tipi anonimi, le struct sono le chiusure locali.
    private sealed class StatelessLambdas
    {
        /// <summary>
        /// The selector methods below read only their argument and hold no state, so one shared
        /// instance can serve every caller.
        /// </summary>
        public static readonly StatelessLambdas Instance = new();

        internal double FootprintMaxHeight(PieceFootprint<IsoPiece, double, double, double> x) => x.MaxHeight;
        internal double FootprintMinWidth(PieceFootprint<IsoPiece, double, double, double> x) => x.MinWidth;
        internal double FootprintMaxArea(PieceFootprint<IsoPiece, double, double, double> x) => x.MaxArea;
        internal IsoPiece FootprintPiece(PieceFootprint<IsoPiece, double, double, double> x) => x.Piece;
        /// <summary>
        /// Uses the width of the core geometry bounds, not the kernel bounds, so fill ranking
        /// ignores any margin the kernel bounds might add.
        /// </summary>
        internal double CoreWidthForFill(PreparedPolygon v) => GetCoreGeometryBounds651(v).Width;
        internal double AbsRotationForFill(PreparedPolygon v) => Math.Abs(v.RotationDeg);
        internal double CoreWidthForColumns(PreparedPolygon v) => GetCoreGeometryBounds651(v).Width;
        internal double AbsRotationForColumns(PreparedPolygon v) => Math.Abs(v.RotationDeg);
        internal double IndexedBoundsTop(IndexedBounds<int, Rect> t) => t.Bounds.Top;
        internal int IndexedBoundsIndex(IndexedBounds<int, Rect> t) => t.Index;
        /// <summary>
        /// Pairs a variant with its first strictly positive bounds. `HasPositiveBounds` then
        /// filters out variants where even the last fallback is empty or flat.
        /// </summary>
        internal VariantWithBounds<PreparedPolygon, Rect> ToVariantWithBounds(PreparedPolygon v) => new(v, GetPositiveKernelBounds(v));
        internal bool HasPositiveBounds(VariantWithBounds<PreparedPolygon, Rect> x) => !x.Bounds.IsEmpty && x.Bounds.Width > 0.0 && x.Bounds.Height > 0.0;
        internal double BoundsWidth(VariantWithBounds<PreparedPolygon, Rect> x) => x.Bounds.Width;
        /// <summary>
        /// Sorts by absolute normalized angle, so rotations the same distance from zero in either
        /// direction rank equally.
        /// </summary>
        internal double AbsShadowAngle(VariantWithBounds<PreparedPolygon, Rect> x) => Math.Abs(NormalizeAngleForShadow(x.Variant.RotationDeg));
        internal double BoundsHeight(VariantWithBounds<PreparedPolygon, Rect> x) => x.Bounds.Height;
    }

    /// <summary>
    /// Immutable pair of a variant and the bounds computed for it, used so bounds are worked out
    /// once before filtering and sorting.
    /// </summary>
    private sealed class VariantWithBounds<TVariant, TBounds>
    {
        public VariantWithBounds(TVariant variant, TBounds bounds) { Variant = variant; Bounds = bounds; }
        public TVariant Variant { get; }
        public TBounds Bounds { get; }
    }

    /// <summary>
    /// Immutable pair of an index and bounds, so a sort by position can still report each item's
    /// original index.
    /// </summary>
    private sealed class IndexedBounds<TIndex, TBounds>
    {
        public IndexedBounds(TIndex index, TBounds bounds) { Index = index; Bounds = bounds; }
        public TIndex Index { get; }
        public TBounds Bounds { get; }
    }

    /// <summary>
    /// Immutable per-piece summary of extreme values across its variants: maximum height, minimum
    /// width and maximum area.
    /// </summary>
    private sealed class PieceFootprint<TPiece, TMaxHeight, TMinWidth, TMaxArea>
    {
        public PieceFootprint(TPiece piece, TMaxHeight maxHeight, TMinWidth minWidth, TMaxArea maxArea)
        {
            Piece = piece;
            MaxHeight = maxHeight;
            MinWidth = minWidth;
            MaxArea = maxArea;
        }
        public TPiece Piece { get; }
        public TMaxHeight MaxHeight { get; }
        public TMinWidth MinWidth { get; }
        public TMaxArea MaxArea { get; }
    }

    /// <summary>
    /// Immutable bundle of a placement with its list index, bounds and right edge, used when
    /// ordering placements by position.
    /// </summary>
    private sealed class IndexedPlacementBounds<TPlacement, TIndex, TBounds, TRight>
    {
        public IndexedPlacementBounds(TPlacement placement, TIndex index, TBounds bounds, TRight right)
        {
            Placement = placement;
            Index = index;
            Bounds = bounds;
            Right = right;
        }
        public TPlacement Placement { get; }
        public TIndex Index { get; }
        public TBounds Bounds { get; }
        public TRight Right { get; }
    }

    /// <summary>
    /// Immutable per-piece record for macro-block grouping: geometry plus the classification flags
    /// and the number of blocks the piece needs.
    /// </summary>
    private sealed class MacroBlockItem<TPiece, TBounds, TWidth, THeight, TArea, TBoundsArea, TIsSmall, TIsWide, TExceedsFootprint, TIsLong, TRequiredBlocks>
    {
        public MacroBlockItem(TPiece piece, TBounds bounds, TWidth width, THeight height, TArea area, TBoundsArea boundsArea,
            TIsSmall isSmall, TIsWide isWide, TExceedsFootprint exceedsFootprint, TIsLong isLong, TRequiredBlocks requiredBlocks)
        {
            Piece = piece;
            Bounds = bounds;
            Width = width;
            Height = height;
            Area = area;
            BoundsArea = boundsArea;
            IsSmall = isSmall;
            IsWide = isWide;
            ExceedsFootprint = exceedsFootprint;
            IsLong = isLong;
            RequiredBlocks = requiredBlocks;
        }
        public TPiece Piece { get; }
        public TBounds Bounds { get; }
        public TWidth Width { get; }
        public THeight Height { get; }
        public TArea Area { get; }
        public TBoundsArea BoundsArea { get; }
        public TIsSmall IsSmall { get; }
        public TIsWide IsWide { get; }
        public TExceedsFootprint ExceedsFootprint { get; }
        public TIsLong IsLong { get; }
        public TRequiredBlocks RequiredBlocks { get; }
    }

    private sealed class RecordWithItem<TRecord, TItem, TBounds>
    {
        public RecordWithItem(TRecord record, TItem item, TBounds bounds) { Record = record; Item = item; Bounds = bounds; }
        public TRecord Record { get; }
        public TItem Item { get; }
        public TBounds Bounds { get; }
    }

    private sealed class ItemOverlap<TItem, TBounds, TOverlap>
    {
        public ItemOverlap(TItem item, TBounds bounds, TOverlap overlap) { Item = item; Bounds = bounds; Overlap = overlap; }
        public TItem Item { get; }
        public TBounds Bounds { get; }
        public TOverlap Overlap { get; }
    }

    /// <summary>
    /// Mutable state for building columns. As a struct it must be passed by `ref`, or updates to
    /// `x` and the collections' references are lost.
    /// </summary>
    private struct ScaffoldColumnState
    {
        public double targetWidth;
        public List<IsoPiece> order;
        public HashSet<IsoPiece> remaining;
        public double estimatedColumnWidth;
        public double softOverflowLimit;
        public double x;
    }

    /// <summary>
    /// Running best result of a shortlist search. `testedKeys` lets the search skip candidates it
    /// has already evaluated.
    /// </summary>
    private struct ShortlistSearchState
    {
        public List<(ExperimentalKernelPlacement p, IsoPiece piece, Rect bounds, string kind, double penalty)> orderedRaw;
        public HashSet<string> testedKeys;
        public ExperimentalKernelPlacement bestPlacement;
        public Rect bestBounds;
        public string bestKind;
        public double bestScore;
        public IsoPiece bestPiece;
    }

    private struct ShortlistCollector
    {
        public List<(ExperimentalKernelPlacement, IsoPiece, Rect, string, double)> result;
        public HashSet<string> seen;
    }

    private struct ShakeBudget
    {
        public Stopwatch shakeWatch;
        public double shakeBudgetSeconds;
    }

    /// <summary>
    /// Holds quantized candidate offsets and the allowed world range. The min/max fields must be
    /// set before `AddWorldLeftCandidate`/`AddWorldTopCandidate` are called, since all values are
    /// checked against them.
    /// </summary>
    private struct WorldOffsetCandidates
    {
        public SortedSet<long> xCandidates;
        public SortedSet<long> yCandidates;
        public double minWorldLeft;
        public double maxWorldLeft;
        public double minWorldTop;
        public double maxWorldTop;
    }

    /// <summary>
    /// Time and test-count budget for the left-gravity pass. The pass stops when either limit is
    /// reached, as checked by `IsLeftGravityBudgetSpent`.
    /// </summary>
    private struct LeftGravityBudget
    {
        public Stopwatch watch634;
        public double localBudgetSeconds634;
        public int testLimit634;
        public int tests634;
    }

    /// <summary>
    /// A class rather than a struct, so a key selector bound to this object sees each later change
    /// to `pass`.
    /// </summary>
    private sealed class LeftGravityPassState
    {
        public int pass;

        // Passate alterne: da sinistra verso destra, poi a ritroso.
        internal double GetPassOrderKey(IndexedBounds<int, Rect> t) => pass % 2 == 0 ? t.Bounds.Left : -t.Bounds.Left;
    }

    private struct SlotBlockSearch
    {
        public ReferenceRecipe656Slot slot;
        public int maxBlock;
        public List<int> blockSequence;
    }

    private struct ShiftYPieceScope { public Rect local; }
    private struct ShiftYCandidateScope { public SortedSet<long> yCandidates; }
    private struct FirstCompactionShiftYScope { public Rect local; public SortedSet<long> yCandidates; }
    private struct FinalYShiftPieceScope { public Rect local; }
    private struct FinalYShiftCandidateScope { public SortedSet<long> yCandidates; }
    private struct EnvelopeShiftPieceScope { public Rect local; }
    private struct EnvelopeShiftCandidateScope { public SortedSet<long> yCandidates; }
    private struct SafeAnchoredCompactionScope { public Rect local; public SortedSet<long> yCandidates; }
    private struct SidecarShiftPieceScope { public Rect local; }
    private struct SidecarShiftCandidateScope { public SortedSet<long> yCandidates; }
    private struct TailUniversalShiftYScope { public Rect local; public SortedSet<long> yCandidates; }

    /// <summary>
    /// Bundles the inputs and outputs of `TryAddRelaxRepairMove`. `candidates` is shared by
    /// reference, while `firstReject` must be copied back by the caller.
    /// </summary>
    private struct RepairMoveContext
    {
        public IReadOnlyList<ExperimentalKernelPlacement> placements;
        public Func<ExperimentalKernelPlacement, Rect> boundsProvider;
        public double stripHeightMm;
        public double externalEnvelopeW;
        public double externalEnvelopeH;
        public List<ExternalRelaxRepairMove660I> candidates;
        public string firstReject;
    }

    private struct DirectionCollector { public List<Point> result; }

    private sealed partial class BoundarySlidePilot
    {
        /// <summary>
        /// Starts as null and must be assigned before `IsCompletionTimeUp` is called, or that call
        /// throws.
        /// </summary>
        public SafeDeadlineAppendScope safeAppend = null!;
        public int tests629;
        public int testLimit629;
        public double minimumGlobalGain;
        public double originalRight;

        internal bool IsCompletionTimeUp() => safeAppend.run.IsCompletionTimeUp();
    }

    /// <summary>
    /// Ignores non-finite values and values more than 0.25 outside the allowed range. It stores the
    /// rest on a 0.1 grid as a long, so nearby values collapse to one entry in the sorted set. For
    /// example, 12.34 becomes 123, which stands for 12.3.
    /// </summary>
    private static void AddWorldLeftCandidate(double worldLeft, ref WorldOffsetCandidates candidates)
    {
        if (!double.IsFinite(worldLeft)) return;
        if (worldLeft < candidates.minWorldLeft - 0.250001 || worldLeft > candidates.maxWorldLeft + 0.250001) return;
        candidates.xCandidates.Add((long)Math.Round(worldLeft / 0.1));
    }

    /// <summary>
    /// Same filtering and 0.1-grid quantizing as `AddWorldLeftCandidate`, applied to the vertical
    /// range and the y set.
    /// </summary>
    private static void AddWorldTopCandidate(double worldTop, ref WorldOffsetCandidates candidates)
    {
        if (!double.IsFinite(worldTop)) return;
        if (worldTop < candidates.minWorldTop - 0.250001 || worldTop > candidates.maxWorldTop + 0.250001) return;
        candidates.yCandidates.Add((long)Math.Round(worldTop / 0.1));
    }

    /// <summary>
    /// Spent when either elapsed time reaches the budget or the test count reaches its limit,
    /// whichever comes first.
    /// </summary>
    private static bool IsLeftGravityBudgetSpent(ref LeftGravityBudget budget)
    {
        return budget.watch634.Elapsed.TotalSeconds >= budget.localBudgetSeconds634 || budget.tests634 >= budget.testLimit634;
    }

    /// <summary>
    /// Adds a block index only if it lies in [0, maxBlock] and is not yet listed. Insertion order
    /// is kept, so the first request for a block sets its place in the search order.
    /// </summary>
    private static void AddSearchBlock(int block, ref SlotBlockSearch search)
    {
        if (block < 0 || block > search.maxBlock || search.blockSequence.Contains(block)) return;
        search.blockSequence.Add(block);
    }

    private static void AddUniqueShortlistEntry((ExperimentalKernelPlacement, IsoPiece, Rect, string, double) entry, ref ShortlistCollector collector)
    {
        // The key is piece name, rotation and offsets written to three decimals in the invariant
        // culture, so entries that differ by less than 0.0005 count as the same. `kind` and
        // `penalty` are not part of the key, so for each key the first entry added wins.
        string key = entry.Item2.Name + "|" + entry.Item1.RotationDeg.ToString("0.###", CultureInfo.InvariantCulture)
            + "|" + entry.Item1.OffsetX.ToString("0.###", CultureInfo.InvariantCulture)
            + "|" + entry.Item1.OffsetY.ToString("0.###", CultureInfo.InvariantCulture);
        if (collector.seen.Add(key))
            collector.result.Add(entry);
    }
}
