/*
 * Three post-passes scan every piece's closed contour for integrated V notches (a tip vertex whose
 * two sides meet a straight chord) and append each match to the piece as an internal V notch. Pass
 * 991 uses only the tip's direct neighbours, 992 lets each side span up to 3 contour steps, and
 * 993 extends to 5 steps with looser limits and extra owner checks. Each pass derives its
 * thresholds from GetMaxNotchLength954, rejects candidates via HasDuplicateNotch953, and keeps a
 * per-piece edge-used array so accepted notches never share contour edges. Each pass then bumps
 * the result counters and appends a diagnostics string to FrameEdgeRectangleValidation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    /// <summary>
    /// Post-pass для рваного V.
    /// Распознаёт треугольные V-выемки по вершине контура и двум её соседним точкам.
    /// </summary>
    private static void RecognizeIntegratedVNotches991(
        IsoDocument doc,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || options == null || result == null)
            return;

        // Disabled notch recognition, an empty document or a non-positive notch limit makes the
        // pass a no-op, leaving both pieces and diagnostics untouched.
        if (!options.RecognizeNotches)
            return;
        if (doc.Pieces.Count == 0)
            return;

        double maxNotchLength = GetMaxNotchLength954(options);

        if (maxNotchLength <= 0d)
            return;

        // Рваное V не должно быть длинным. Здесь ограничиваем именно мелкие/ломаные V.
        double minSide = Math.Max(0.35, Math.Min(1.2, maxNotchLength * 0.06));
        // Both thresholds scale with the limit but are clamped. For maxNotchLength 10, minSide is
        // 0.6 and minDepth is 0.8. For 30, they clamp to 1.2 and 1.5.
        double minDepth = Math.Max(0.35, Math.Min(1.5, maxNotchLength * 0.08));

        // Tolerance handed to the duplicate check. For JoinToleranceMm 0.1 and CloseToleranceMm
        // 0.2, the inner max is 0.4, so the 0.75 floor wins.
        double ownerTolerance = Math.Max(
            0.75,
            Math.Max(
                options.JoinToleranceMm * 3.0,
                options.CloseToleranceMm * 2.0));

        int scanCount = 0;
        int geometryCount = 0;
        int addedCount = 0;
        int duplicateCount = 0;

        foreach (IsoPiece piece in doc.Pieces)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 4)
                continue;

            List<Point> ring = piece.Contour
                .Select(q => new Point(q.X, q.Y))
                .ToList();

            // A contour that repeats its first point at the end would give a zero-length closing
            // edge and a doubled vertex under modular indexing, so that copy is dropped.
            if (ring.Count >= 2 && Distance(ring[0], ring[ring.Count - 1]) <= 0.000001)
                ring.RemoveAt(ring.Count - 1);

            int n = ring.Count;
            if (n < 4)
                continue;

            // Flags contour edges, not vertices: entry k stands for the edge from ring[k] to
            // ring[(k+1) % n].
            bool[] used = new bool[n];

            for (int i = 0; i < n; i++)
            {
                int prev = (i - 1 + n) % n;
                int next = i;

                // prev and next are the two edges meeting at the tip. A tip whose edge already
                // belongs to an accepted notch is skipped, so neighbouring vertices cannot claim
                // the same side.
                if (used[prev] || used[next])
                    continue;

                Point p0 = ring[(i - 1 + n) % n];
                Point tip = ring[i];
                Point p2 = ring[(i + 1) % n];

                scanCount++;

                Point rootCenter;
                double depth;
                double width;
                double angleDeg;

                if (!TryRecognizeIntegratedVNotch991(
                        ring,
                        i,
                        p0,
                        tip,
                        p2,
                        maxNotchLength,
                        minSide,
                        minDepth,
                        out rootCenter,
                        out depth,
                        out width,
                        out angleDeg))
                {
                    continue;
                }

                geometryCount++;

                // When HasDuplicateNotch953 reports a match for this root, tip and tolerance, the
                // candidate is only counted. Its edges stay unflagged, so they remain free for
                // later tips.
                if (HasDuplicateNotch953(piece, rootCenter, tip, ownerTolerance))
                {
                    duplicateCount++;
                    continue;
                }

                // Position is the chord midpoint and EndPosition is the tip. Size is the depth and
                // Width is the chord length, both floored at 0.1.
                piece.Notches.Add(new IsoNotch
                {
                    Position = new IsoPoint(rootCenter.X, rootCenter.Y),
                    EndPosition = new IsoPoint(tip.X, tip.Y),
                    Type = NotchType.V,
                    Size = Math.Max(0.1, depth),
                    Width = Math.Max(0.1, width),
                    AngleDeg = angleDeg,
                    IsInternal = true
                });

                // Edges are flagged only after the notch is actually added.
                used[prev] = true;
                used[next] = true;

                result.NotchCount++;
                result.NotchIntegratedCount++;
                result.NotchVCount++;
                addedCount++;
            }
        }

        // Counters are formatted with the invariant culture so the diagnostics text does not
        // depend on the machine locale.
        string diagnostics =
            "vnotch991:" +
            "scan=" + scanCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",geom=" + geometryCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",added=" + addedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",dup=" + duplicateCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Diagnostics from successive passes accumulate in this field, separated by commas.
        if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
            result.FrameEdgeRectangleValidation = diagnostics;
        else
            result.FrameEdgeRectangleValidation = result.FrameEdgeRectangleValidation + "," + diagnostics;
    }

    /// <summary>
    /// Pure geometry test for a single-step V: p0 and p2 are the tip's immediate neighbours in
    /// contour. All outputs are zeroed first, so a rejected candidate returns false with empty
    /// outputs.
    /// </summary>
    private static bool TryRecognizeIntegratedVNotch991(
        IReadOnlyList<Point> contour,
        int tipIndex,
        Point p0,
        Point tip,
        Point p2,
        double maxNotchLength,
        double minSide,
        double minDepth,
        out Point rootCenter,
        out double depth,
        out double width,
        out double angleDeg)
    {
        rootCenter = new Point();
        depth = 0;
        width = 0;
        angleDeg = 0;

        if (contour == null || contour.Count < 4)
            return false;

        double side0 = Distance(p0, tip);
        double side1 = Distance(tip, p2);
        width = Distance(p0, p2);

        // Each straight side and the chord must reach minSide. This also keeps the unit vectors
        // below from collapsing to zero.
        if (side0 < minSide || side1 < minSide || width < minSide)
            return false;

        if (side0 > maxNotchLength || side1 > maxNotchLength)
            return false;

        // Chord cap. For maxNotchLength 10 it is max(13.5, 13) = 13.5. For 5 it is max(6.75, 8) =
        // 8.
        if (width > Math.Max(maxNotchLength * 1.35, maxNotchLength + 3.0))
            return false;

        double shortSide = Math.Min(side0, side1);
        double longSide = Math.Max(side0, side1);

        if (shortSide <= 1e-6)
            return false;

        // The two sides must be roughly symmetric. Sides 1 and 3 give a ratio of 3 and are
        // rejected.
        if (longSide / shortSide > 2.8)
            return false;

        // Depth is the tip's distance from the chord p0–p2, as returned by DistancePointToSegment.
        // It must lie between minDepth and the notch limit.
        depth = DistancePointToSegment(tip, p0, p2);

        if (depth < minDepth || depth > maxNotchLength)
            return false;

        double abx = p2.X - p0.X;
        double aby = p2.Y - p0.Y;
        double ab2 = abx * abx + aby * aby;

        if (ab2 <= 1e-7)
            return false;

        // Projection parameter of the tip onto the chord: 0 at p0, 1 at p2. With p0 (0,0) and p2
        // (10,0), tip (5,3) gives 0.5, while tip (1,3) gives 0.1 and is rejected for sitting too
        // close to one end.
        double tNorm = ((tip.X - p0.X) * abx + (tip.Y - p0.Y) * aby) / ab2;

        if (tNorm < 0.12 || tNorm > 0.88)
            return false;

        Point v0 = UnitVector951(tip, p0);
        Point v1 = UnitVector951(tip, p2);
        // dot is the cosine of the tip angle. The allowed band -0.82..0.92 keeps the opening
        // between about 23° and 145°.
        double dot = Dot951(v0, v1);

        if (dot < -0.82 || dot > 0.92)
            return false;

        // The root is the chord midpoint, and the direction toward the tip is what the inside test
        // probes along.
        rootCenter = new Point((p0.X + p2.X) * 0.5, (p0.Y + p2.Y) * 0.5);

        Point direction = UnitVector951(rootCenter, tip);

        if (Math.Abs(direction.X) <= 1e-6 && Math.Abs(direction.Y) <= 1e-6)
            return false;

        // Root inside body.
        List<Point> ringWithoutTip = new List<Point>(contour.Count - 1);
        // Dropping only the tip replaces the V by the straight chord p0–p2, giving the piece
        // outline as if the notch were filled.
        for (int i = 0; i < contour.Count; i++)
        {
            if (i != tipIndex)
                ringWithoutTip.Add(contour[i]);
        }

        if (ringWithoutTip.Count < 3)
            return false;

        // The probe moves from the root toward the tip by about 65% of the depth, with a floor of
        // 0.1. For depth 2, min(1.3, 1.9) = 1.3. For depth 0.15, min(0.0975, 0.1) is raised to
        // 0.1.
        double inwardOffset = Math.Max(0.1, Math.Min(depth * 0.65, Math.Max(0.1, depth - 0.1)));
        Point centerTest = new Point(
            rootCenter.X + direction.X * inwardOffset,
            rootCenter.Y + direction.Y * inwardOffset);

        // The probe lies between chord and tip. It falls inside the filled outline only when the
        // tip points into the body, so outward spikes are rejected here.
        if (!PointInPolygon(centerTest, ringWithoutTip))
            return false;

        // Orientation from root to tip in degrees, as returned by Atan2: range -180..180.
        angleDeg = Math.Atan2(tip.Y - rootCenter.Y, tip.X - rootCenter.X) * 180.0 / Math.PI;

        return true;
    }

    /// <summary>
    /// Same flow as the single-step pass, but each side may span 1–3 contour steps, so sides split
    /// into several saved points are still recognized.
    /// </summary>
    private static void RecognizeSegmentedIntegratedVNotches992(
        IsoDocument doc,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || options == null || result == null)
            return;

        if (!options.RecognizeNotches)
            return;
        if (doc.Pieces.Count == 0)
            return;

        double maxNotchLength = GetMaxNotchLength954(options);

        if (maxNotchLength <= 0d)
            return;

        // Slightly lower floors than the single-step pass. For maxNotchLength 10, minSide is 0.5
        // and minDepth is 0.7.
        double minSide = Math.Max(0.25, Math.Min(1.0, maxNotchLength * 0.05));
        double minDepth = Math.Max(0.25, Math.Min(1.2, maxNotchLength * 0.07));

        double ownerTolerance = Math.Max(
            0.75,
            Math.Max(
                options.JoinToleranceMm * 3.0,
                options.CloseToleranceMm * 2.0));

        int scanCount = 0;
        int geometryCount = 0;
        int addedCount = 0;
        int duplicateCount = 0;
        int rejectedByArcUsedCount = 0;

        foreach (IsoPiece piece in doc.Pieces)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 5)
                continue;

            List<Point> ring = piece.Contour
                .Select(q => new Point(q.X, q.Y))
                .ToList();

            if (ring.Count >= 2 && Distance(ring[0], ring[ring.Count - 1]) <= 0.000001)
                ring.RemoveAt(ring.Count - 1);

            int n = ring.Count;
            if (n < 5)
                continue;

            bool[] usedArcSegments = new bool[n];

            for (int tipIndex = 0; tipIndex < n; tipIndex++)
            {
                // The scanned vertex is always the notch tip and becomes EndPosition.
                Point p0Single = ring[tipIndex];

                bool found = false;
                Point rootCenterBest = new Point();
                double depthBest = 0;
                double widthBest = 0;
                double angleDegBest = 0;
                int leftStepsBest = 0;
                int rightStepsBest = 0;

                // Tries every left/right span pair from 1 to 3 except 1/1, which the single-step
                // pass covers. That gives 8 candidates per tip, each counted in scanCount.
                for (int leftSteps = 1; leftSteps <= 3; leftSteps++)
                {
                    for (int rightSteps = 1; rightSteps <= 3; rightSteps++)
                    {
                        if (leftSteps == 1 && rightSteps == 1)
                            continue;

                        scanCount++;

                        // Spans touching an edge already claimed by an accepted notch are counted
                        // in usedReject and never measured.
                        if (AnyArcSegmentUsed992(usedArcSegments, tipIndex, leftSteps, rightSteps, n))
                        {
                            rejectedByArcUsedCount++;
                            continue;
                        }

                        Point rootCenter;
                        double depth;
                        double width;
                        double angleDeg;

                        if (!TryRecognizeSegmentedIntegratedVNotch992(
                                ring,
                                tipIndex,
                                leftSteps,
                                rightSteps,
                                maxNotchLength,
                                minSide,
                                minDepth,
                                out rootCenter,
                                out depth,
                                out width,
                                out angleDeg))
                        {
                            continue;
                        }

                        geometryCount++;

                        // Keeps the deepest valid span. Because the comparison is strict, a tie
                        // keeps the earlier pair (smaller leftSteps, then smaller rightSteps).
                        if (!found || depth > depthBest)
                        {
                            found = true;
                            rootCenterBest = rootCenter;
                            depthBest = depth;
                            widthBest = width;
                            angleDegBest = angleDeg;
                            leftStepsBest = leftSteps;
                            rightStepsBest = rightSteps;
                        }
                    }
                }

                if (!found)
                    continue;

                // The duplicate check uses the best root and the tip. A duplicate claims no edges.
                if (HasDuplicateNotch953(piece, rootCenterBest, p0Single, ownerTolerance))
                {
                    duplicateCount++;
                    continue;
                }

                piece.Notches.Add(new IsoNotch
                {
                    Position = new IsoPoint(rootCenterBest.X, rootCenterBest.Y),
                    EndPosition = new IsoPoint(p0Single.X, p0Single.Y),
                    Type = NotchType.V,
                    Size = Math.Max(0.1, depthBest),
                    Width = Math.Max(0.1, widthBest),
                    AngleDeg = angleDegBest,
                    IsInternal = true
                });

                // Only the winning span's edges are flagged, and later tips in this piece must
                // avoid them.
                MarkArcSegmentsUsed992(
                    usedArcSegments,
                    tipIndex,
                    leftStepsBest,
                    rightStepsBest,
                    n);

                result.NotchCount++;
                result.NotchIntegratedCount++;
                result.NotchVCount++;
                addedCount++;
            }
        }

        string diagnostics =
            "vnotch992:" +
            "scan=" + scanCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",geom=" + geometryCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",added=" + addedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",dup=" + duplicateCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",usedReject=" + rejectedByArcUsedCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
            result.FrameEdgeRectangleValidation = diagnostics;
        else
            result.FrameEdgeRectangleValidation = result.FrameEdgeRectangleValidation + "," + diagnostics;
    }

    /// <summary>
    /// Validates one span pair: p0 lies leftSteps before the tip and p2 rightSteps after it, both
    /// wrapping around the ring. The checks mirror the single-step test but measure side length
    /// along the contour.
    /// </summary>
    private static bool TryRecognizeSegmentedIntegratedVNotch992(
        IReadOnlyList<Point> contour,
        int tipIndex,
        int leftSteps,
        int rightSteps,
        double maxNotchLength,
        double minSide,
        double minDepth,
        out Point rootCenter,
        out double depth,
        out double width,
        out double angleDeg)
    {
        rootCenter = new Point();
        depth = 0;
        width = 0;
        angleDeg = 0;

        if (contour == null || contour.Count < 5)
            return false;
        if (leftSteps < 1 || rightSteps < 1)
            return false;

        int n = contour.Count;

        // At least two vertices must remain outside the span. For n = 5, spans 2+2 are rejected
        // while 1+2 pass.
        if (leftSteps + rightSteps >= n - 1)
            return false;

        int leftIndex = Mod992(tipIndex - leftSteps, n);
        int rightIndex = Mod992(tipIndex + rightSteps, n);

        Point p0 = contour[leftIndex];      // левая точка вершины, allowed +-3 saved points
        Point tip = contour[tipIndex];      // вершина
        Point p2 = contour[rightIndex];     // правая точка вершины, allowed +-3 saved points

        // Arc lengths follow the contour through the intermediate points. They can only equal or
        // exceed the straight sides p0–tip and tip–p2.
        double leftArcLen = ArcLengthForward992(contour, leftIndex, tipIndex);
        double rightArcLen = ArcLengthForward992(contour, tipIndex, rightIndex);

        double side0 = Distance(p0, tip);
        double side1 = Distance(tip, p2);
        width = Distance(p0, p2);

        // Arc lengths, not straight sides, are checked against minSide and below against the 1.2×
        // limit.
        if (leftArcLen < minSide || rightArcLen < minSide || width < minSide)
            return false;

        // Реальные рваные V-сегменты уже размазаны по нескольким высоким вершинам,
        // но каждая боковая линия всё ещё короткая.
        if (leftArcLen > maxNotchLength * 1.20)
            return false;
        if (rightArcLen > maxNotchLength * 1.20)
            return false;

        // По кнопке "Паз не более" — ограничиваем стороны, но считаем до 3 сохранённых
        // точек, потому что обе боковые линии разрезаны на 3 vertex.
        if (side0 > maxNotchLength * 1.12)
            return false;
        if (side1 > maxNotchLength * 1.12)
            return false;

        // Chord cap. For maxNotchLength 10 it is max(16.5, 14) = 16.5.
        if (width > Math.Max(maxNotchLength * 1.65, maxNotchLength + 4.0))
            return false;

        double shortSide = Math.Min(leftArcLen, rightArcLen);
        double longSide = Math.Max(leftArcLen, rightArcLen);

        if (shortSide <= 1e-6)
            return false;

        // Symmetry is judged on arc lengths, allowing a ratio up to 3.2.
        if (longSide / shortSide > 3.2)
            return false;

        depth = DistancePointToSegment(tip, p0, p2);

        if (depth < minDepth || depth > maxNotchLength)
            return false;

        // Вершина должна примерно лежать над хордой.
        double abx = p2.X - p0.X;
        double aby = p2.Y - p0.Y;
        double ab2 = abx * abx + aby * aby;

        if (ab2 <= 1e-7)
            return false;

        double tNorm = ((tip.X - p0.X) * abx + (tip.Y - p0.Y) * aby) / ab2;

        // The tip's projection may range over 8%–92% of the chord, wider than the single-step
        // test.
        if (tNorm < 0.08 || tNorm > 0.92)
            return false;

        // Перегиб в вершине всё ещё должен быть резкий.
        Point v0 = UnitVector951(tip, p0);
        Point v1 = UnitVector951(tip, p2);
        double dot = Dot951(v0, v1);

        // Opening roughly between 20° and 158°.
        if (dot < -0.93 || dot > 0.94)
            return false;

        // Боковая линия не должна быть вдоль хорды почти идеально. Иначе скорее arc/полоска.
        Point chordDir = UnitVector951(p0, p2);
        Point leftDir = UnitVector951(p0, tip);
        Point rightDir = UnitVector951(p2, tip);

        // Each value is the absolute cosine between a side and the chord. Above 0.96 the side lies
        // within about 16° of the chord, and the candidate is dropped only when both sides do.
        double leftChord = Math.Abs(Dot951(leftDir, chordDir));
        double rightChord = Math.Abs(Dot951(rightDir, chordDir));

        if (leftChord > 0.96 && rightChord > 0.96)
            return false;

        rootCenter = new Point((p0.X + p2.X) * 0.5, (p0.Y + p2.Y) * 0.5);

        Point direction = UnitVector951(rootCenter, tip);

        if (Math.Abs(direction.X) <= 1e-6 && Math.Abs(direction.Y) <= 1e-6)
            return false;

        // Removes the tip and every intermediate point strictly between leftIndex and rightIndex,
        // keeping both ends. The span is thus replaced by the chord.
        List<Point> ringWithoutSkippedArc = BuildHealedContourSkippingArc992(contour, leftIndex, rightIndex);

        if (ringWithoutSkippedArc.Count < 3)
            return false;

        double inwardOffset = Math.Max(0.1, Math.Min(depth * 0.65, Math.Max(0.1, depth - 0.1)));
        Point centerTest = new Point(
            rootCenter.X + direction.X * inwardOffset,
            rootCenter.Y + direction.Y * inwardOffset);

        if (!PointInPolygon(centerTest, ringWithoutSkippedArc))
            return false;

        angleDeg = Math.Atan2(tip.Y - rootCenter.Y, tip.X - rootCenter.X) * 180.0 / Math.PI;

        return true;
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -1 % 5 is -1 and is shifted to 4. count must be positive,
    /// since zero divides by zero.
    /// </summary>
    private static int Mod992(int value, int count)
    {
        int m = value % count;
        return m < 0 ? m + count : m;
    }

    /// <summary>
    /// Sums edge lengths walking forward from startIndex until endIndex, wrapping. For n 6, start 4
    /// and end 1, it adds edges 4–5, 5–0 and 0–1. Equal indices give 0.
    /// </summary>
    private static double ArcLengthForward992(IReadOnlyList<Point> points, int startIndex, int endIndex)
    {
        if (points == null || points.Count == 0)
            return 0.0;

        int n = points.Count;
        double length = 0.0;
        int index = startIndex;

        // The step < n guard stops after one full lap if endIndex is never reached.
        for (int step = 0; index != endIndex && step < n; step++)
        {
            int next = (index + 1) % n;
            length += Distance(points[index], points[next]);
            index = next;
        }

        return length;
    }

    /// <summary>
    /// The span covers edges tip-leftSteps … tip-1 on the left and tip … tip+rightSteps-1 on the
    /// right, leftSteps+rightSteps edges in total. For n 8, tip 0, left 2 and right 3, it checks
    /// edges 6, 7, 0, 1 and 2.
    /// </summary>
    private static bool AnyArcSegmentUsed992(bool[] usedSegments, int tipIndex, int leftSteps, int rightSteps, int count)
    {
        // Invalid input reports "used", so no candidate can be accepted without a usable array.
        if (usedSegments == null || usedSegments.Length == 0 || count <= 0)
            return true;

        for (int s = leftSteps; s >= 1; s--)
        {
            int segIndex = Mod992(tipIndex - s, count);
            if (usedSegments[segIndex])
                return true;
        }

        for (int s = 0; s < rightSteps; s++)
        {
            int segIndex = Mod992(tipIndex + s, count);
            if (usedSegments[segIndex])
                return true;
        }

        return false;
    }

    /// <summary>
    /// Flags exactly the edge set AnyArcSegmentUsed992 checks. The two loops must stay identical or
    /// a claimed span could be reused.
    /// </summary>
    private static void MarkArcSegmentsUsed992(
        bool[] usedSegments,
        int tipIndex,
        int leftSteps,
        int rightSteps,
        int count)
    {
        if (usedSegments == null || usedSegments.Length == 0 || count <= 0)
            return;

        for (int s = leftSteps; s >= 1; s--)
        {
            int segIndex = Mod992(tipIndex - s, count);
            usedSegments[segIndex] = true;
        }

        for (int s = 0; s < rightSteps; s++)
        {
            int segIndex = Mod992(tipIndex + s, count);
            usedSegments[segIndex] = true;
        }
    }

    /// <summary>
    /// For n 8, leftIndex 6 and rightIndex 2, vertices 7, 0 and 1 are dropped and the remaining
    /// order is kept.
    /// </summary>
    private static List<Point> BuildHealedContourSkippingArc992(IReadOnlyList<Point> contour, int leftIndex, int rightIndex)
    {
        List<Point> result = new List<Point>();

        if (contour == null || contour.Count == 0)
            return result;

        int n = contour.Count;

        for (int i = 0; i < n; i++)
        {
            if (IsStrictlyInsideForwardArc992(i, leftIndex, rightIndex, n))
                continue;

            result.Add(contour[i]);
        }

        return result;
    }

    /// <summary>
    /// Membership is tested by walking forward from startIndex+1 to endIndex. The guard bounds the
    /// walk to count steps even if endIndex is out of range.
    /// </summary>
    private static bool IsStrictlyInsideForwardArc992(int index, int startIndex, int endIndex, int count)
    {
        if (count <= 0)
            return false;

        if (index == startIndex || index == endIndex)
            return false;

        int cursor = (startIndex + 1) % count;
        int guard = 0;

        while (cursor != endIndex && guard < count)
        {
            if (cursor == index)
                return true;

            cursor = (cursor + 1) % count;
            guard++;
        }

        return false;
    }

    /// <summary>
    /// Widest variant: each side may span up to 5 steps, with looser geometric limits, a rectangle
    /// pre-filter and checks that the root lies near the contour.
    /// </summary>
    private static void RecognizeExtendedSegmentedIntegratedVNotches993(
        IsoDocument doc,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || options == null || result == null)
            return;

        if (!options.RecognizeNotches)
            return;
        if (doc.Pieces.Count == 0)
            return;

        double maxNotchLength = GetMaxNotchLength954(options);

        if (maxNotchLength <= 0d)
            return;

        // For maxNotchLength 10, minSide is 0.4 and minDepth 0.55, the smallest of the three
        // passes.
        double minSide = Math.Max(0.18, Math.Min(0.85, maxNotchLength * 0.04));
        double minDepth = Math.Max(0.18, Math.Min(0.95, maxNotchLength * 0.055));

        double ownerTolerance = Math.Max(
            0.75,
            Math.Max(
                options.JoinToleranceMm * 3.0,
                options.CloseToleranceMm * 2.0));

        int scanCount = 0;
        int geometryCount = 0;
        int addedCount = 0;
        int duplicateCount = 0;
        int smallRejected = 0;
        int ownerRejectedCount = 0;

        foreach (IsoPiece piece in doc.Pieces)
        {
            // At least 9 distinct points are needed, since spans up to 5+5 must leave two vertices
            // outside.
            if (piece == null || piece.Contour == null || piece.Contour.Count < 9)
                continue;

            List<Point> ring = piece.Contour
                .Select(q => new Point(q.X, q.Y))
                .ToList();

            if (ring.Count >= 2 && Distance(ring[0], ring[ring.Count - 1]) <= 0.000001)
                ring.RemoveAt(ring.Count - 1);

            int n = ring.Count;
            if (n < 9)
            {
                smallRejected++;
                continue;
            }

            // На простых почти прямоугольных контурах V-выемки не ищем,
            // чтобы не получить ложные V.
            if (n <= 24 && IsMostlyAxisAlignedRectangle993(ring))
            {
                smallRejected++;
                continue;
            }

            bool[] usedArcSegments = new bool[n];

            for (int tipIndex = 0; tipIndex < n; tipIndex++)
            {
                Point p0Single = ring[tipIndex];

                bool found = false;
                Point rootCenterBest = new Point();
                double depthBest = 0;
                double widthBest = 0;
                double angleDegBest = 0;
                int leftStepsBest = 0;
                int rightStepsBest = 0;

                // Of the 25 span pairs, the 9 with both sides ≤ 3 are skipped, leaving 16 per tip.
                // Used-edge rejections are not counted separately here.
                for (int leftSteps = 1; leftSteps <= 5; leftSteps++)
                {
                    for (int rightSteps = 1; rightSteps <= 5; rightSteps++)
                    {
                        if (leftSteps <= 3 && rightSteps <= 3)
                            continue; // до 3 saved points уже делает прошлый шаг 992

                        scanCount++;

                        if (AnyArcSegmentUsed992(usedArcSegments, tipIndex, leftSteps, rightSteps, n))
                            continue;

                        Point rootCenter;
                        double depth;
                        double width;
                        double angleDeg;

                        if (!TryRecognizeExtendedSegmentedIntegratedVNotch993(
                                ring,
                                tipIndex,
                                leftSteps,
                                rightSteps,
                                maxNotchLength,
                                minSide,
                                minDepth,
                                out rootCenter,
                                out depth,
                                out width,
                                out angleDeg))
                        {
                            continue;
                        }

                        geometryCount++;

                        if (!found || depth > depthBest)
                        {
                            found = true;
                            rootCenterBest = rootCenter;
                            depthBest = depth;
                            widthBest = width;
                            angleDegBest = angleDeg;
                            leftStepsBest = leftSteps;
                            rightStepsBest = rightSteps;
                        }
                    }
                }

                if (!found)
                    continue;

                // The root must lie within max(ownerTolerance, 0.55 × limit) of the contour. For
                // limit 10 and tolerance 0.75 that is 5.5.
                if (!PointNearPolyline993(rootCenterBest, ring, Math.Max(ownerTolerance, maxNotchLength * 0.55)))
                {
                    ownerRejectedCount++;
                    continue;
                }

                if (!PointNearPolyline993(p0Single, ring, Math.Max(ownerTolerance, maxNotchLength * 1.1)))
                {
                    ownerRejectedCount++;
                    continue;
                }

                if (HasDuplicateNotch953(piece, rootCenterBest, p0Single, ownerTolerance))
                {
                    duplicateCount++;
                    continue;
                }

                piece.Notches.Add(new IsoNotch
                {
                    Position = new IsoPoint(rootCenterBest.X, rootCenterBest.Y),
                    EndPosition = new IsoPoint(p0Single.X, p0Single.Y),
                    Type = NotchType.V,
                    Size = Math.Max(0.1, depthBest),
                    Width = Math.Max(0.1, widthBest),
                    AngleDeg = angleDegBest,
                    IsInternal = true
                });

                MarkArcSegmentsUsed992(usedArcSegments, tipIndex, leftStepsBest, rightStepsBest, n);

                result.NotchCount++;
                result.NotchIntegratedCount++;
                result.NotchVCount++;
                addedCount++;
            }
        }

        string diagnostics =
            "vnotch993:" +
            "scan=" + scanCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",geom=" + geometryCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",added=" + addedCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",dup=" + duplicateCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",smallReject=" + smallRejected.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            ",ownerReject=" + ownerRejectedCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
            result.FrameEdgeRectangleValidation = diagnostics;
        else
            result.FrameEdgeRectangleValidation = result.FrameEdgeRectangleValidation + "," + diagnostics;
    }

    /// <summary>
    /// Same sequence of checks as the up-to-3-step test, with wider limits and a near-boundary
    /// fallback for the inside probe.
    /// </summary>
    private static bool TryRecognizeExtendedSegmentedIntegratedVNotch993(
        IReadOnlyList<Point> contour,
        int tipIndex,
        int leftSteps,
        int rightSteps,
        double maxNotchLength,
        double minSide,
        double minDepth,
        out Point rootCenter,
        out double depth,
        out double width,
        out double angleDeg)
    {
        rootCenter = new Point();
        depth = 0;
        width = 0;
        angleDeg = 0;

        if (contour == null || contour.Count < 9)
            return false;
        if (leftSteps < 1 || rightSteps < 1)
            return false;

        int n = contour.Count;

        if (leftSteps + rightSteps >= n - 1)
            return false;

        int leftIndex = Mod992(tipIndex - leftSteps, n);
        int rightIndex = Mod992(tipIndex + rightSteps, n);

        Point p0 = contour[leftIndex];      // левая точка делового основания, до 5 исходных точек
        Point tip = contour[tipIndex];      // вершина
        Point p2 = contour[rightIndex];     // правая точка делового основания, до 5 исходных точек

        double leftArcLen = ArcLengthForward992(contour, leftIndex, tipIndex);
        double rightArcLen = ArcLengthForward992(contour, tipIndex, rightIndex);

        double side0 = Distance(p0, tip);
        double side1 = Distance(tip, p2);
        width = Distance(p0, p2);

        if (leftArcLen < minSide || rightArcLen < minSide || width < minSide)
            return false;

        // Расширение до 5 исходных точек.
        if (leftArcLen > maxNotchLength * 1.55)
            return false;
        if (rightArcLen > maxNotchLength * 1.55)
            return false;

        if (side0 > maxNotchLength * 1.35)
            return false;
        if (side1 > maxNotchLength * 1.35)
            return false;

        // For maxNotchLength 10, the chord may reach max(22, 17) = 22.
        if (width > Math.Max(maxNotchLength * 2.2, maxNotchLength + 7.0))
            return false;

        double shortSide = Math.Min(leftArcLen, rightArcLen);
        double longSide = Math.Max(leftArcLen, rightArcLen);

        if (shortSide <= 1e-6)
            return false;

        // Arc-length ratio up to 4.6, and depth up to 1.15 × limit below.
        if (longSide / shortSide > 4.6)
            return false;

        depth = DistancePointToSegment(tip, p0, p2);

        if (depth < minDepth || depth > maxNotchLength * 1.15)
            return false;

        double abx = p2.X - p0.X;
        double aby = p2.Y - p0.Y;
        double ab2 = abx * abx + aby * aby;

        if (ab2 <= 1e-7)
            return false;

        double tNorm = ((tip.X - p0.X) * abx + (tip.Y - p0.Y) * aby) / ab2;

        // До 5 исходных точек вершина может быть не по нормализованному центру хорды.
        if (tNorm < 0.03 || tNorm > 0.97)
            return false;

        Point vLeft = UnitVector951(tip, p0);
        Point vRight = UnitVector951(tip, p2);
        double dot = Dot951(vLeft, vRight);

        // Opening roughly between 15° and 166°.
        if (dot < -0.97 || dot > 0.965)
            return false;

        Point chordDir = UnitVector951(p0, p2);
        Point leftDir = UnitVector951(p0, tip);
        Point rightDir = UnitVector951(p2, tip);

        double leftChord = Math.Abs(Dot951(leftDir, chordDir));
        double rightChord = Math.Abs(Dot951(rightDir, chordDir));

        // Rejected only when both sides lie within about 10° of the chord (|cos| > 0.985).
        if (leftChord > 0.985 && rightChord > 0.985)
            return false;

        rootCenter = new Point((p0.X + p2.X) * 0.5, (p0.Y + p2.Y) * 0.5);

        Point direction = UnitVector951(rootCenter, tip);

        if (Math.Abs(direction.X) <= 1e-6 && Math.Abs(direction.Y) <= 1e-6)
            return false;

        List<Point> healedContour = BuildHealedContourSkippingArc992(contour, leftIndex, rightIndex);

        if (healedContour.Count < 3)
            return false;

        // Same probe as before, at 62% of the depth with a 0.1 floor.
        double inwardOffset = Math.Max(0.1, Math.Min(depth * 0.62, Math.Max(0.1, depth - 0.1)));
        Point centerTest = new Point(
            rootCenter.X + direction.X * inwardOffset,
            rootCenter.Y + direction.Y * inwardOffset);

        // Точка проверки должна быть внутри контура без пропущенной дуги или рядом с ним
        // в пределах небольшого допуска.
        if (!PointInPolygon(centerTest, healedContour) &&
            DistancePointToPolyline993(centerTest, healedContour) > Math.Max(0.2, minDepth * 0.9))
        {
            return false;
        }

        angleDeg = Math.Atan2(tip.Y - rootCenter.Y, tip.X - rootCenter.X) * 180.0 / Math.PI;

        return true;
    }

    /// <summary>
    /// Counts points lying near any bounding-box edge. The tolerance is max(0.2, 1.5% of the
    /// shorter box side). A zero-width or zero-height box is not treated as a rectangle.
    /// </summary>
    private static bool IsMostlyAxisAlignedRectangle993(IReadOnlyList<Point> points)
    {
        if (points == null || points.Count < 4)
            return false;

        double minX = points.Min(p => p.X);
        double maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y);
        double maxY = points.Max(p => p.Y);
        double w = maxX - minX;
        double h = maxY - minY;

        if (w <= 1e-6 || h <= 1e-6)
            return false;

        int axisHits = 0;

        foreach (Point p in points)
        {
            double dx = Math.Min(Math.Abs(p.X - minX), Math.Abs(p.X - maxX));
            double dy = Math.Min(Math.Abs(p.Y - minY), Math.Abs(p.Y - maxY));

            if (Math.Min(dx, dy) <= Math.Max(0.2, Math.Min(w, h) * 0.015))
                axisHits++;
        }

        // Needs at least max(4, round(0.85 × count)) hits. For 20 points that is 17. For 10
        // points, 8.5 rounds to even and gives 8.
        return axisHits >= Math.Max(4, (int)Math.Round(points.Count * 0.85));
    }

    private static bool PointNearPolyline993(Point p, IReadOnlyList<Point> polyline, double tolerance)
    {
        return DistancePointToPolyline993(p, polyline) <= tolerance;
    }

    /// <summary>
    /// The polyline is treated as closed, because the last point connects back to the first. Empty
    /// input gives +∞, so PointNearPolyline993 returns false.
    /// </summary>
    private static double DistancePointToPolyline993(Point p, IReadOnlyList<Point> polyline)
    {
        if (polyline == null || polyline.Count == 0)
            return double.PositiveInfinity;

        if (polyline.Count == 1)
            return Distance(p, polyline[0]);

        double best = double.PositiveInfinity;

        for (int i = 0; i < polyline.Count; i++)
        {
            Point a = polyline[i];
            Point b = polyline[(i + 1) % polyline.Count];
            double d = DistancePointToSegment(p, a, b);

            if (d < best)
                best = d;
        }

        return best;
    }


    /// <summary>
    /// Returns the zero vector when the points are within 1e-6. Callers test for that case or rule
    /// it out through minimum lengths.
    /// </summary>
    private static Point UnitVector951(Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);

        if (len <= 1e-6)
            return new Point(0, 0);

        return new Point(dx / len, dy / len);
    }

    /// <summary>
    /// For two unit vectors this is the cosine of the angle between them, which the recognizers
    /// compare against their angle bands.
    /// </summary>
    private static double Dot951(Point a, Point b)
    {
        return a.X * b.X + a.Y * b.Y;
    }

    /// <summary>
    /// The limit is floored at 1, then a margin of max(0.35, min(1.2, 8%)) is added. A limit of 10
    /// gives 10.8, and limits up to 1 give 1.35.
    /// </summary>
    private static double GetRelaxedMaxNotchLength1023(HpglExperimentalImportOptions options)
    {
        double ui = Math.Max(1.0, GetMaxNotchLength954(options));
        return ui + Math.Max(0.35, Math.Min(1.2, ui * 0.08));
    }
}
