/*
 * For a few pairs of unrotated prepared pieces, builds a ring of touching translations from
 * sampled vertex and edge contacts and measures how well it bounds the forbidden placement region
 * of one contour against another. Analyze picks the pairs and adds up the per-pair counts.
 * AnalyzePair produces candidate translations of B against a fixed A, classifies each one with
 * PolygonPairGeometry, and orders the touching ones around an interior-anchor translation that
 * overlaps. The ring then goes through greedy insertion, shortest-path repair and, when chords
 * still cross free space, a denser arc-length pass. The shouldStop delegate is polled throughout
 * and ends the work early with TimedOut set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

/// <summary>
/// Prototipo diagnostico: verifica se una NFP esatta può diventare il criterio topologico del nesting.
/// </summary>
internal static class NoFitPolygonPrototype
{
    /// <summary>
    /// Both names of each pair go through CanonicalName before lookup. The first name becomes the
    /// contour held fixed in AnalyzePair, and the second becomes the one translated.
    /// </summary>
    private static readonly (string A, string B)[] PreferredPairs = new[]
    {
        ("N1", "N11"), ("N77", "N38"), ("N80", "N58"), ("N31", "N21"),
    };

    /// <summary>
    /// Pairs that are missing from the input, or that resolve to the same piece object, are
    /// skipped. A pair cut short by shouldStop still appears in Pairs and in the totals, but it is
    /// not counted in CompletedPairs.
    /// </summary>
    public static NfpPrototypeSummary Analyze(
        IReadOnlyList<PreparedPolygon> variants,
        Func<bool> shouldStop)
    {
        var summary = new NfpPrototypeSummary();
        // Only valid variants with a rotation within 1e-6 degrees of zero are kept. Names collide
        // case-insensitively after canonicalisation, and the first variant under a name wins, so
        // "11" and "n11" both map to the key "N11".
        var byName = variants
            .Where(v => v.IsValid && Math.Abs(v.RotationDeg) < 0.000001)
            .GroupBy(v => CanonicalName(v.Piece.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var pairs = new List<(PreparedPolygon Moving, PreparedPolygon Fixed)>();
        foreach (var candidate in PreferredPairs)
        {
            // ReferenceEquals on Piece stops two names that canonicalise to the same entry from
            // producing a pair of a piece with itself.
            if (!byName.TryGetValue(CanonicalName(candidate.A), out var a)
                || !byName.TryGetValue(CanonicalName(candidate.B), out var b)
                || ReferenceEquals(a.Piece, b.Piece))
            {
                continue;
            }
            pairs.Add((a, b));
        }

        // When none of the preferred names are present, the fallback takes the first two entries
        // in the dictionary's enumeration order. With fewer than two usable variants, no pair is
        // analysed.
        if (pairs.Count == 0)
        {
            // Diagnostica di riserva su file reali diversi dal dataset atteso.
            var first = byName.Values.Take(2).ToList();
            if (first.Count == 2)
            {
                pairs.Add((first[0], first[1]));
            }
        }

        summary.RequestedPairs = pairs.Count;
        foreach (var pair in pairs)
        {
            // The check runs before each pair, so a stop request between pairs leaves the
            // remaining pairs out of Pairs entirely.
            if (shouldStop())
            {
                summary.TimedOut = true;
                break;
            }
            var result = AnalyzePair(pair.Moving, pair.Fixed, shouldStop);
            summary.Pairs.Add(result);
            // The totals use UniqueTranslations, not CandidateTranslations, so duplicate
            // translations from different vertex or edge combinations are counted once.
            summary.TotalCandidates += result.UniqueTranslations;
            summary.TotalContacts += result.TouchingCandidates;
            summary.TotalForbidden += result.OverlappingCandidates;
            // A pair that timed out internally ends the whole loop, because later pairs would hit
            // the same stop condition.
            if (result.TimedOut)
            {
                summary.TimedOut = true;
                break;
            }
            summary.CompletedPairs++;
        }
        return summary;
    }

    /// <summary>
    /// A's outer contour stays in place and B's outer contour is shifted by each candidate (dx,
    /// dy). The classification of every shifted copy fills the counters. Touching candidates then
    /// feed the ring-building and refinement stages, which run only when interior anchors exist and
    /// at least three contacts were found.
    /// </summary>
    private static NfpPairPrototypeResult AnalyzePair(
        PreparedPolygon a,
        PreparedPolygon b,
        Func<bool> shouldStop)
    {
        // The name uses the raw piece names, not the canonical ones.
        var result = new NfpPairPrototypeResult { PairName = $"{a.Piece.Name}<->{b.Piece.Name}" };

        // Candidati secondo NFP: Fixed = a, Moving = b con rotazione relativa zero.
        var sampledA = SampleRing(a.OuterContour, 32);
        // At most 32 vertices per contour are used; SampleRing takes them evenly by index, so
        // candidate pairs stay at 32×32 or fewer.
        var sampledB = SampleRing(b.OuterContour, 32);
        // Despite the variable names, bEdges holds sampled edges of A and aEdges holds sampled
        // edges of B. The two loops below use them accordingly.
        var bEdges = SampleEdges(a.OuterContour, 32);
        var aEdges = SampleEdges(b.OuterContour, 32);
        var vertexCandidates = new List<(double dx, double dy, bool edge)>();
        foreach (var pa in sampledA)
        {
            foreach (var pb in sampledB)
            {
                // Moving B by (pa − pb) puts B's vertex pb exactly on A's vertex pa. For example,
                // pa=(10,0) and pb=(2,3) give the translation (8,−3).
                vertexCandidates.Add((pa.X - pb.X, pa.Y - pb.Y, false));
            }
        }
        result.VertexVertexCandidates = vertexCandidates.Count;
        foreach (var pb in sampledB)
        {
            foreach (var edge in bEdges)
            {
                // The translation moves B's vertex pb onto the nearest point of an A edge. This
                // covers vertex-to-edge contacts that vertex pairs alone miss.
                var anchor = ClosestPointOnSegment(pb, edge.A, edge.B);
                vertexCandidates.Add((anchor.X - pb.X, anchor.Y - pb.Y, true));
            }
        }
        foreach (var pa in sampledA)
        {
            foreach (var edge in aEdges)
            {
                var anchor = ClosestPointOnSegment(pa, edge.A, edge.B);
                // Here the roles are swapped: A's vertex pa is matched to the nearest point on a B
                // edge, so moving B by (pa − anchor) lays that B edge against pa.
                vertexCandidates.Add((pa.X - anchor.X, pa.Y - anchor.Y, true));
            }
        }
        // The vertex-edge count is found by subtracting, because both kinds share one list.
        result.VertexEdgeCandidates = vertexCandidates.Count - result.VertexVertexCandidates;

        // Keys are translations rounded to thousandths, so 1.23449 and 1.2346 become 1234 and
        // 1235, while 1.2345 and 1.23451 collapse into one key.
        var unique = new HashSet<(long, long)>();
        // Due punti di ancoraggio distinti appartengono alla stessa regione connessa
        // solo se il percorso di contatto NFP li collega. Per questo conserviamo anche
        // l'insieme dei candidati toccanti oltre al minimo assoluto.
        var contactCandidates = new List<Point>();
        var contactQuadrants = new HashSet<int>();
        var translationA = Center(a.Bounds);
        var translationB = Center(b.Bounds);
        foreach (var candidate in vertexCandidates)
        {
            if (shouldStop())
            {
                result.TimedOut = true;
                return result;
            }
            // CandidateTranslations counts every candidate visited, duplicates included.
            // UniqueTranslations is set later from the hash set.
            result.CandidateTranslations++;
            var key = ((long)Math.Round(candidate.dx * 1000), (long)Math.Round(candidate.dy * 1000));
            // Duplicates are skipped before the costly translate-and-classify step.
            if (!unique.Add(key))
            {
                continue;
            }
            var translated = PolygonPreprocessor.Translate(b.OuterContour, candidate.dx, candidate.dy);
            var relation = PolygonPairGeometry.Classify(a.OuterContour, translated);
            switch (relation)
            {
                case PolygonPairRelation.Touching:
                    result.TouchingCandidates++;
                    var distance = PolygonPairGeometry.MinimumBoundaryDistance(a.OuterContour, translated);
                    // Only touching candidates lower this minimum. The check after the loop turns
                    // a still-infinite value into 0.
                    result.MinimumContactDistanceMm = Math.Min(result.MinimumContactDistanceMm, distance);
                    contactCandidates.Add(new Point(candidate.dx, candidate.dy));
                    // Quadrante del centroide di B rispetto ad A: dovrebbe ciclare intorno ad A.
                    var center = new Point(translationB.X + candidate.dx, translationB.Y + candidate.dy);
                    // The shifted centre of B's bounding box is compared with the centre of A's
                    // box. Points on an axis count as non-negative, so the set can hold at most
                    // four quadrants.
                    contactQuadrants.Add(Quadrant(center.X - translationA.X, center.Y - translationA.Y));
                    break;
                case PolygonPairRelation.Overlapping:
                    result.OverlappingCandidates++;
                    break;
                default:
                    result.SeparatedCandidates++;
                    break;
            }
        }

        result.UniqueTranslations = unique.Count;
        result.ContactQuadrants = contactQuadrants.Count;
        // No touching candidate was found, so the infinite start value would otherwise be
        // reported.
        if (double.IsPositiveInfinity(result.MinimumContactDistanceMm))
        {
            result.MinimumContactDistanceMm = 0;
        }

        // Ancore interne indipendenti dai candidati toccanti: la traslazione che
        // sovrappone le due ancore deve risultare vietata.
        var anchorAAvailable = PolygonPreprocessor.TryFindInteriorPoint(a.OuterContour, out var anchorAPoint);
        var anchorBAvailable = PolygonPreprocessor.TryFindInteriorPoint(b.OuterContour, out var anchorBPoint);
        result.InteriorAnchorsAvailable = anchorAAvailable && anchorBAvailable;
        if (result.InteriorAnchorsAvailable)
        {
            // Shifting B by anchorA − anchorB lays B's interior point on A's interior point. The
            // test then checks that anchorA lies strictly inside both A and the shifted B, meaning
            // this translation overlaps.
            var deltaX = anchorAPoint.X - anchorBPoint.X;
            var deltaY = anchorAPoint.Y - anchorBPoint.Y;
            var movedB = PolygonPreprocessor.Translate(b.OuterContour, deltaX, deltaY);
            result.InteriorAnchorPlacementForbidden =
                PolygonPreprocessor.PointInPolygon(anchorAPoint, a.OuterContour, false)
                && PolygonPreprocessor.PointInPolygon(anchorAPoint, movedB, false);
        }

        if (result.InteriorAnchorsAvailable && contactCandidates.Count >= 3)
        {
            // The same anchor translation is the pivot for angular ordering, because a translation
            // known to overlap should lie inside the contact ring.
            var center = new Point(
                anchorAPoint.X - anchorBPoint.X,
                anchorAPoint.Y - anchorBPoint.Y);
            var ring = BuildOrderedContactRing(contactCandidates, center);
            // Ring lists repeat their first point to close, so the vertex count is Count − 1.
            // Max(0, …) covers rings that came back open and empty.
            result.OrderedBoundaryPoints = Math.Max(0, ring.Count - 1);
            result.OrderedBoundaryArea = Math.Abs(SignedArea(ring));
            // A negative shoelace sum is read as clockwise.
            result.OrderedBoundaryClockwise = SignedArea(ring) < 0;
            result.OrderedBoundarySelfIntersections = CountSelfIntersections(ring);
            // Count >= 4 means at least three distinct vertices plus the closing point; smaller
            // rings are not tested as polygons.
            result.ForbiddenAnchorInsideOrderedBoundary = ring.Count >= 4 &&
                PolygonPreprocessor.PointInPolygon(center, ring, includeBoundary: false);
            result.OrderedBoundarySeparatedChords = CountSeparatedChords(a, b, ring);
            result.OrderedBoundaryAngularCoverageDeg = ComputeAngularCoverage(ring, center);

            // Iterazione insert-fix su tutti i candidati toccanti.
            var traced = RefineContactRingByInsertion(a, b, ring, contactCandidates, out var inserted);
            result.TracedBoundaryPoints = Math.Max(0, traced.Count - 1);
            result.TracedBoundaryArea = Math.Abs(SignedArea(traced));
            result.TracedBoundarySelfIntersections = CountSelfIntersections(traced);
            result.ForbiddenAnchorInsideTracedBoundary = traced.Count >= 4 &&
                PolygonPreprocessor.PointInPolygon(center, traced, includeBoundary: false);
            result.TracedBoundarySeparatedChords = CountSeparatedChords(a, b, traced);
            result.TracedBoundaryInsertedContacts = inserted;

            // Rifinitura topologica dell'anello: per ogni arco proibito cerca
            // come percorso di contatto la catena più corta usando solo candidati NFP reali.
            var graphTraced = RefineContactRingByGraphPaths(a, b, traced, contactCandidates, out var graphInserted, out var repairedChords);
            result.GraphBoundaryPoints = Math.Max(0, graphTraced.Count - 1);
            result.GraphBoundaryArea = Math.Abs(SignedArea(graphTraced));
            result.GraphBoundarySelfIntersections = CountSelfIntersections(graphTraced);
            result.ForbiddenAnchorInsideGraphBoundary = graphTraced.Count >= 4 &&
                PolygonPreprocessor.PointInPolygon(center, graphTraced, includeBoundary: false);
            result.GraphBoundarySeparatedChords = CountSeparatedChords(a, b, graphTraced);
            result.GraphBoundaryInsertedContacts = graphInserted;
            result.GraphBoundaryRepairedChords = repairedChords;

            // Se restano corde a spazio separato, eseguiamo un passaggio denso sui bordi:
            // l'obiettivo è capire se i soli vertici campionati mancano punti di contatto.
            if (result.GraphBoundarySeparatedChords > 0 && !shouldStop())
            {
                result.DenseContactPassUsed = true;
                var beforeDense = contactCandidates.Count;
                // New contacts are appended to contactCandidates in place. The added count is the
                // list's growth.
                AddDenseBoundaryContacts(a, b, contactCandidates, shouldStop, out var denseTested, out var denseTimedOut);
                result.DenseContactCandidates = denseTested;
                result.DenseContactsAdded = Math.Max(0, contactCandidates.Count - beforeDense);
                if (denseTimedOut)
                {
                    result.TimedOut = true;
                    return result;
                }

                // Path repair runs again from the insertion result, not from the first graph
                // result, using the larger contact pool. Every Graph* field is overwritten with
                // this second outcome.
                var denseGraph = RefineContactRingByGraphPaths(a, b, traced, contactCandidates, out var denseInserted, out var denseRepairs);
                result.GraphBoundaryPoints = Math.Max(0, denseGraph.Count - 1);
                result.GraphBoundaryArea = Math.Abs(SignedArea(denseGraph));
                result.GraphBoundarySelfIntersections = CountSelfIntersections(denseGraph);
                result.ForbiddenAnchorInsideGraphBoundary = denseGraph.Count >= 4 &&
                    PolygonPreprocessor.PointInPolygon(center, denseGraph, includeBoundary: false);
                result.GraphBoundarySeparatedChords = CountSeparatedChords(a, b, denseGraph);
                result.GraphBoundaryInsertedContacts = denseInserted;
                result.GraphBoundaryRepairedChords = denseRepairs;
            }
        }

        // Only the first failing check is reported, in this order: no contacts, no interior
        // anchors, and the anchor test not classified as forbidden.
        if (result.TouchingCandidates == 0)
        {
            result.Problem = "nessun candidato di contatto trovato";
        }
        else if (!result.InteriorAnchorsAvailable)
        {
            result.Problem = "impossibile trovare punti interni garantiti";
        }
        else if (!result.InteriorAnchorPlacementForbidden)
        {
            result.Problem = "test punti interni non classificato come vietato";
        }
        return result;
    }

    /// <summary>
    /// Only touching translations whose rounded key is not already in contactTranslations are
    /// appended. testedCandidates counts every pair tried, including known keys that were skipped.
    /// </summary>
    private static void AddDenseBoundaryContacts(
        PreparedPolygon a,
        PreparedPolygon b,
        List<Point> contactTranslations,
        Func<bool> shouldStop,
        out int testedCandidates,
        out bool timedOut)
    {
        testedCandidates = 0;
        timedOut = false;

        // Oltre ai vertici, campioniamo uniformemente la lunghezza d'arco di entrambi i contorni.
        var boundaryA = SampleBoundaryByArcLength(a.OuterContour, 72);
        var boundaryB = SampleBoundaryByArcLength(b.OuterContour, 72);
        // The same thousandth rounding as in AnalyzePair, so contacts found there are not added
        // again.
        var existing = new HashSet<(long, long)>(contactTranslations.Select(p =>
            ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000))));

        foreach (var pa in boundaryA)
        {
            foreach (var pb in boundaryB)
            {
                if (shouldStop())
                {
                    timedOut = true;
                    return;
                }
                var dx = pa.X - pb.X;
                var dy = pa.Y - pb.Y;
                testedCandidates++;
                var key = ((long)Math.Round(dx * 1000), (long)Math.Round(dy * 1000));
                if (existing.Contains(key))
                {
                    continue;
                }
                var translated = PolygonPreprocessor.Translate(b.OuterContour, dx, dy);
                if (PolygonPairGeometry.Classify(a.OuterContour, translated) != PolygonPairRelation.Touching)
                {
                    continue;
                }
                // The key is recorded so that two sample pairs yielding the same translation add
                // only one contact.
                existing.Add(key);
                contactTranslations.Add(new Point(dx, dy));
            }
        }
    }

    /// <summary>
    /// Expects a closed ring whose last point repeats the first. Returns points spaced evenly by
    /// distance along the perimeter, starting at the first vertex.
    /// </summary>
    private static List<Point> SampleBoundaryByArcLength(
        IReadOnlyList<Point> closedRing,
        int requestedSamples)
    {
        // A ring with fewer than two points has no edges, so an empty list comes back.
        var vertexCount = Math.Max(0, closedRing.Count - 1);
        if (vertexCount <= 0 || requestedSamples <= 0)
        {
            return new List<Point>();
        }

        // cumulative[i] is the perimeter length up to vertex i. For a 10×10 square, the values are
        // 0, 10, 20, 30, 40.
        var cumulative = new double[vertexCount + 1];
        for (var i = 0; i < vertexCount; i++)
        {
            var a = closedRing[i];
            var b = closedRing[i + 1];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            cumulative[i + 1] = cumulative[i] + Math.Sqrt(dx * dx + dy * dy);
        }

        var total = cumulative[vertexCount];
        // A ring of zero length cannot be divided, so its vertices are returned as they are.
        if (total <= 1e-9)
        {
            return closedRing.Take(vertexCount).ToList();
        }

        // Fewer than 8 samples are never produced for a positive request; asking for 3 gives 8.
        var count = Math.Max(8, requestedSamples);
        var samples = new List<Point>(count);
        var segmentIndex = 0;
        for (var k = 0; k < count; k++)
        {
            // Square example with 8 samples: total 40 gives s = 0, 5, 10 … 35, so s=5 falls
            // halfway along the first edge and s=10 lands on the second vertex.
            var s = total * k / count;
            // s only grows, so segmentIndex only moves forward. The strict < keeps an s equal to a
            // vertex's length on the earlier segment, where u = 1.
            while (segmentIndex + 1 < vertexCount && cumulative[segmentIndex + 1] < s)
            {
                segmentIndex++;
            }
            var start = cumulative[segmentIndex];
            var span = cumulative[segmentIndex + 1] - start;
            // Zero-length segments are guarded to avoid dividing by zero.
            var u = span <= 1e-12 ? 0 : (s - start) / span;
            var p = closedRing[segmentIndex];
            var q = closedRing[segmentIndex + 1];
            samples.Add(new Point(p.X + (q.X - p.X) * u, p.Y + (q.Y - p.Y) * u));
        }
        return samples;
    }

    /// <summary>
    /// Sorts unique contacts by angle around center, in (−π, π], nearest first at equal angles.
    /// Points within 0.25° of the last kept one are merged, keeping the farthest. The result is
    /// closed only when at least three points remain.
    /// </summary>
    private static List<Point> BuildOrderedContactRing(IReadOnlyList<Point> contacts, Point center)
    {
        var unique = contacts
            .GroupBy(p => ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000)))
            .Select(g => g.First())
            .OrderBy(p => Math.Atan2(p.Y - center.Y, p.X - center.X))
            .ThenBy(p => DistanceSquared(p, center))
            .ToList();

        // Rimuove duplicati angolari troppo vicini, mantenendo il contatto più radiale.
        var open = new List<Point>();
        foreach (var p in unique)
        {
            var angle = Math.Atan2(p.Y - center.Y, p.X - center.X);
            if (open.Count == 0)
            {
                open.Add(p);
                continue;
            }
            var last = open[^1];
            var lastAngle = Math.Atan2(last.Y - center.Y, last.X - center.X);
            // The comparison is only with the last kept point, so the last and first points across
            // the ±π seam are not merged.
            var diff = Math.Abs(NormalizeAngle(angle - lastAngle));
            if (diff <= Math.PI / 720.0) // 0.25°
            {
                // Within the angular tolerance, the farther contact replaces the kept one,
                // favouring the outer edge of the contact band.
                if (DistanceSquared(p, center) > DistanceSquared(last, center))
                {
                    open[^1] = p;
                }
                continue;
            }
            open.Add(p);
        }
        RemoveNearlyCollinear(open);
        // With fewer than three points, an open list of 0–2 points is returned; callers check
        // Count before treating it as a polygon.
        if (open.Count >= 3) open.Add(open[0]);
        return open;
    }

    /// <summary>
    /// Each round finds the first ring edge whose chord passes through separated space. It splices
    /// in the remaining contact that adds the least length while keeping both new chords in contact
    /// space and crossing no other ring edge. It stops when no edge is bad, no contacts remain, no
    /// candidate qualifies, or the round limit runs out.
    /// </summary>
    private static List<Point> RefineContactRingByInsertion(
        PreparedPolygon a,
        PreparedPolygon b,
        IReadOnlyList<Point> initialClosedRing,
        IReadOnlyList<Point> allContacts,
        out int inserted)
    {
        inserted = 0;
        // The closing duplicate is removed so that indices wrap with modulo instead of through a
        // repeated point.
        var ring = initialClosedRing.Count > 1 ? initialClosedRing.Take(initialClosedRing.Count - 1).ToList() : new List<Point>();
        // Contacts within 1e-4 of an existing ring vertex are left out of the pool, with the same
        // tolerance as SamePoint.
        var remaining = allContacts
            .GroupBy(p => ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000)))
            .Select(g => g.First())
            .Where(p => !ring.Any(r => DistanceSquared(r, p) <= 1e-8))
            .ToList();
        if (ring.Count < 3) return CloseRing(ring);

        // The limit is at least 16 rounds, otherwise three times the raw contact count, duplicates
        // included.
        var iterationLimit = Math.Max(16, allContacts.Count * 3);
        while (iterationLimit-- > 0)
        {
            var worstEdge = -1;
            for (var i = 0; i < ring.Count; i++)
            {
                var edgeStart = ring[i];
                var edgeEnd = ring[(i + 1) % ring.Count];
                // Only the first bad edge is repaired each round. If it cannot be repaired, the
                // loop ends even though later edges may be fine to fix.
                if (ChordCrossesSeparatedSpace(a, b, edgeStart, edgeEnd))
                {
                    worstEdge = i;
                    break;
                }
            }
            if (worstEdge < 0 || remaining.Count == 0) break;

            var from = ring[worstEdge];
            var to = ring[(worstEdge + 1) % ring.Count];
            (Point Point, double Cost)? best = null;
            foreach (var candidate in remaining)
            {
                if (ChordCrossesSeparatedSpace(a, b, from, candidate)
                    || ChordCrossesSeparatedSpace(a, b, candidate, to)
                    || WouldCreateIntersection(ring, worstEdge, from, candidate, to))
                {
                    continue;
                }
                var before = Math.Sqrt(DistanceSquared(from, to));
                var after = Math.Sqrt(DistanceSquared(from, candidate)) + Math.Sqrt(DistanceSquared(candidate, to));
                // The cost is the detour length. Closing a chord of length 10 through a point 5
                // from each end costs 0, while a point 6 from each end costs 2.
                var delta = after - before;
                if (!best.HasValue || delta < best.Value.Cost)
                {
                    best = (candidate, delta);
                }
            }
            if (best == null) break;
            ring.Insert(worstEdge + 1, best.Value.Point);
            // Removal uses the SamePoint tolerance, so near-duplicates of the inserted point also
            // leave the pool.
            remaining.RemoveAll(p => DistanceSquared(p, best.Value.Point) <= 1e-8);
            inserted++;
        }
        RemoveNearlyCollinear(ring);
        return CloseRing(ring);
    }


    /// <summary>
    /// Each bad chord is replaced by a shortest chain of contacts that stays in contact space and
    /// does not properly cross the rest of the ring. The interior of the chain is inserted between
    /// the chord's ends. The first chord with no such chain ends the repair, along with any chords
    /// after it.
    /// </summary>
    private static List<Point> RefineContactRingByGraphPaths(
        PreparedPolygon a,
        PreparedPolygon b,
        IReadOnlyList<Point> initialClosedRing,
        IReadOnlyList<Point> allContacts,
        out int inserted,
        out int repairedChords)
    {
        inserted = 0;
        repairedChords = 0;
        var ring = initialClosedRing.Count > 1
            ? initialClosedRing.Take(initialClosedRing.Count - 1).ToList()
            : new List<Point>();
        // The pool is deduplicated once. Points that get inserted stay in it, but the filter below
        // drops them from later graphs because they are now ring vertices.
        var pool = allContacts
            .GroupBy(p => ((long)Math.Round(p.X * 1000), (long)Math.Round(p.Y * 1000)))
            .Select(g => g.First())
            .ToList();
        if (ring.Count < 3) return CloseRing(ring);

        // At least 16 rounds, otherwise twice the deduplicated pool size.
        var iterationLimit = Math.Max(16, pool.Count * 2);
        while (iterationLimit-- > 0)
        {
            var edgeIndex = -1;
            for (var i = 0; i < ring.Count; i++)
            {
                if (ChordCrossesSeparatedSpace(a, b, ring[i], ring[(i + 1) % ring.Count]))
                {
                    edgeIndex = i;
                    break;
                }
            }
            if (edgeIndex < 0) break;

            var from = ring[edgeIndex];
            var to = ring[(edgeIndex + 1) % ring.Count];

            // Nodi del grafo: le due estremità del bordo sbagliato più i contatti
            // che non compaiono già nell'anello.
            var candidates = new List<Point> { from, to };
            // Nodes 0 and 1 must be the chord's start and end, since FindShortestValidContactPath
            // treats them as source and target.
            foreach (var point in pool)
            {
                if (SamePoint(point, from) || SamePoint(point, to)
                    || ring.Any(r => SamePoint(r, point)))
                {
                    continue;
                }
                candidates.Add(point);
            }
            var path = FindShortestValidContactPath(a, b, ring, edgeIndex, candidates);
            if (path == null || path.Count < 3)
            {
                break;
            }

            var insertCount = path.Count - 2;
            // Only the path's inner nodes are inserted; its endpoints are already ring[edgeIndex]
            // and the next vertex.
            ring.InsertRange(edgeIndex + 1, path.Skip(1).Take(insertCount));
            inserted += insertCount;
            repairedChords++;
        }

        RemoveNearlyCollinear(ring);
        return CloseRing(ring);
    }

    /// <summary>
    /// Runs Dijkstra over a dense graph with O(n²) work. Node 0 is the source and node 1 the
    /// target. Any two nodes are linked by straight-line length unless the link is the direct 0–1
    /// chord, passes through separated space, or properly crosses a ring edge other than
    /// replacedEdge. Returns the node sequence from source to target, or null.
    /// </summary>
    private static List<Point>? FindShortestValidContactPath(
        PreparedPolygon a,
        PreparedPolygon b,
        IReadOnlyList<Point> ring,
        int replacedEdge,
        IReadOnlyList<Point> nodes)
    {
        var count = nodes.Count;
        // Without a third node there is nothing to route through, since the direct link is banned.
        if (count < 3) return null;
        var distances = Enumerable.Repeat(double.PositiveInfinity, count).ToArray();
        var parent = Enumerable.Repeat(-1, count).ToArray();
        var visited = new bool[count];
        // Every other distance starts at infinity, so nodes not yet reached are never chosen as
        // current.
        distances[0] = 0;

        for (var _ = 0; _ < count; _++)
        {
            var current = -1;
            var best = double.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                if (!visited[i] && distances[i] < best)
                {
                    best = distances[i];
                    current = i;
                }
            }
            // The search stops once the target is settled, because its distance is then final.
            // current < 0 means every unvisited node is unreachable.
            if (current < 0 || current == 1) break;
            visited[current] = true;

            for (var next = 0; next < count; next++)
            {
                if (current == next || visited[next]) continue;
                // L'arco diretto tra le due estremità del bordo sbagliato è escluso:
                // il percorso deve passare per altri contatti.
                if ((current == 0 && next == 1) || (current == 1 && next == 0)) continue;
                var p0 = nodes[current];
                var p1 = nodes[next];
                // Edge validity is tested lazily, only when relaxing from a settled node. This
                // costs several Classify calls per pair considered.
                if (ChordCrossesSeparatedSpace(a, b, p0, p1)) continue;
                if (SegmentIntersectsFixedRing(ring, replacedEdge, p0, p1)) continue;
                var segment = Math.Sqrt(DistanceSquared(p0, p1));
                var newDistance = distances[current] + segment;
                // The 1e-9 margin keeps rounding noise from rewriting parents between paths of
                // equal length.
                if (newDistance + 1e-9 < distances[next])
                {
                    distances[next] = newDistance;
                    parent[next] = current;
                }
            }
        }

        // A target that was never reached has no parent, so there is no path.
        if (parent[1] < 0) return null;
        var reverse = new List<Point>();
        var node = 1;
        while (node >= 0)
        {
            reverse.Add(nodes[node]);
            if (node == 0) break;
            node = parent[node];
        }
        // The walk must reach the source, and the path needs at least one intermediate contact.
        if (reverse.Count < 3 || node != 0) return null;
        reverse.Reverse(); // da source a destination
        // A path whose own segments cross is rejected outright; the next shortest path is not
        // tried.
        if (PathHasSelfIntersection(reverse)) return null;
        return reverse;
    }

    /// <summary>
    /// Returns true when p0–p1 properly crosses any ring edge other than the one being replaced,
    /// with the ring wrapping through modulo.
    /// </summary>
    private static bool SegmentIntersectsFixedRing(IReadOnlyList<Point> ring, int replacedEdge, Point p0, Point p1)
    {
        var n = ring.Count;
        for (var i = 0; i < n; i++)
        {
            // The replaced edge is the chord being removed, so crossing it is allowed.
            if (i == replacedEdge) continue;
            var j = (i + 1) % n;
            var q0 = ring[i];
            var q1 = ring[j];
            // Contatti di estremità sono ammessi; ogni proper crossing no.
            if (SamePoint(p0, q0) || SamePoint(p0, q1) || SamePoint(p1, q0) || SamePoint(p1, q1))
            {
                continue;
            }
            // Edges sharing an endpoint with the segment were skipped above, so only proper
            // crossings between unrelated segments count here.
            if (PolygonPreprocessor.SegmentsProperlyIntersect(p0, p1, q0, q1)) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares every pair of non-adjacent segments in an open polyline and reports the first
    /// proper crossing.
    /// </summary>
    private static bool PathHasSelfIntersection(IReadOnlyList<Point> path)
    {
        for (var i = 0; i + 1 < path.Count; i++)
        {
            // Starting at i + 2 skips the next segment, which shares path[i + 1] with segment i.
            for (var j = i + 2; j + 1 < path.Count; j++)
            {
                // Il primo e l'ultimo segmento non vengono confrontati tra loro.
                if (i == 0 && j + 1 == path.Count - 1) continue;
                if (PolygonPreprocessor.SegmentsProperlyIntersect(path[i], path[i + 1], path[j], path[j + 1])) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Interprets the two points as translations of B. Returns true if B, shifted to any of five
    /// interior points of the chord (20%, 40%, 50%, 60%, 80%), is separated from A. The endpoints
    /// are not tested, and a gap between samples can go unnoticed.
    /// </summary>
    private static bool ChordCrossesSeparatedSpace(
        PreparedPolygon a,
        PreparedPolygon b,
        Point from,
        Point to)
    {
        foreach (var t in new[] { 0.20, 0.40, 0.50, 0.60, 0.80 })
        {
            var midpoint = new Point(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
            var translated = PolygonPreprocessor.Translate(b.OuterContour, midpoint.X, midpoint.Y);
            if (PolygonPairGeometry.Classify(a.OuterContour, translated) == PolygonPairRelation.Separated)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks whether the two segments edgeA–candidate and candidate–edgeB would properly cross any
    /// ring edge other than the one being replaced.
    /// </summary>
    private static bool WouldCreateIntersection(
        IReadOnlyList<Point> ring,
        int replacedEdge,
        Point edgeA,
        Point candidate,
        Point edgeB)
    {
        for (var i = 0; i < ring.Count; i++)
        {
            if (i == replacedEdge)
            {
                continue;
            }
            var j = (i + 1) % ring.Count;
            var p = ring[i];
            var q = ring[j];
            // The edges on either side of the replaced one share edgeA or edgeB, and meeting at
            // those shared points is allowed.
            if (SamePoint(p, edgeA) || SamePoint(q, edgeA) || SamePoint(p, edgeB) || SamePoint(q, edgeB))
            {
                continue;
            }
            if (PolygonPreprocessor.SegmentsProperlyIntersect(edgeA, candidate, p, q)
                || PolygonPreprocessor.SegmentsProperlyIntersect(candidate, edgeB, p, q))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The tolerance is on squared distance, so points up to 1e-4 apart count as equal.
    /// </summary>
    private static bool SamePoint(Point a, Point b) => DistanceSquared(a, b) <= 1e-8;

    /// <summary>
    /// Returns a copy and never changes the input. A list with fewer than three points stays open.
    /// </summary>
    private static List<Point> CloseRing(List<Point> open)
    {
        var closed = new List<Point>(open);
        if (closed.Count >= 3 && !SamePoint(closed[0], closed[^1]))
        {
            closed.Add(closed[0]);
        }
        return closed;
    }

    /// <summary>
    /// Treats the list as cyclic and removes, one at a time, any vertex whose turn is too small.
    /// Checking restarts after each removal, so the worst case is quadratic. Removal stops once
    /// only two points are left.
    /// </summary>
    private static void RemoveNearlyCollinear(List<Point> points)
    {
        if (points.Count < 3) return;
        bool changed;
        do
        {
            changed = false;
            for (var i = 0; i < points.Count && points.Count >= 3; i++)
            {
                var a = points[(i - 1 + points.Count) % points.Count];
                var b = points[i];
                var c = points[(i + 1) % points.Count];
                // This is twice the area of triangle a–b–c. For a=(0,0), b=(5,0.0005), c=(10,0) it
                // is 0.005, under the threshold of about 0.01, so b is removed.
                var cross = Math.Abs((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X));
                // The threshold grows with the total length of the two edges, but never falls
                // below 0.001. A repeated point gives a cross value of 0 and is always removed.
                var scale = Math.Max(1, Math.Sqrt(DistanceSquared(a, b)) + Math.Sqrt(DistanceSquared(b, c)));
                if (cross <= 0.001 * scale)
                {
                    points.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        } while (changed);
    }

    /// <summary>
    /// Expects a closed ring, with n = Count − 1 segments. Each pair of non-adjacent segments that
    /// properly cross is counted once.
    /// </summary>
    private static int CountSelfIntersections(IReadOnlyList<Point> ring)
    {
        var count = 0;
        var n = Math.Max(0, ring.Count - 1);
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                // Adjacent segments, and the first and last segments that meet at the closing
                // point, share a vertex and are not compared.
                if (Math.Abs(i - j) <= 1 || (i == 0 && j == n - 1))
                {
                    continue;
                }
                if (PolygonPreprocessor.SegmentsProperlyIntersect(ring[i], ring[i + 1], ring[j], ring[j + 1]))
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// For each segment of a closed ring, including the closing one, B is translated to the
    /// segment's midpoint. The count is the number of midpoints where B ends up separated from A.
    /// This is a single-sample version of ChordCrossesSeparatedSpace.
    /// </summary>
    private static int CountSeparatedChords(PreparedPolygon a, PreparedPolygon b, IReadOnlyList<Point> ring)
    {
        var count = 0;
        for (var i = 0; i + 1 < ring.Count; i++)
        {
            var midpoint = new Point((ring[i].X + ring[i + 1].X) * 0.5, (ring[i].Y + ring[i + 1].Y) * 0.5);
            var translated = PolygonPreprocessor.Translate(b.OuterContour, midpoint.X, midpoint.Y);
            if (PolygonPairGeometry.Classify(a.OuterContour, translated) == PolygonPairRelation.Separated)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns 360° minus the widest angular gap between the ring's vertices as seen from center.
    /// Four vertices at −90°, 0°, 90° and 180° leave a 90° gap each, giving 270.
    /// </summary>
    private static double ComputeAngularCoverage(IReadOnlyList<Point> ring, Point center)
    {
        var vertices = Math.Max(0, ring.Count - 1);
        if (vertices < 2) return 0;
        var angles = ring.Take(vertices)
            .Select(p => Math.Atan2(p.Y - center.Y, p.X - center.X))
            .OrderBy(v => v)
            .ToList();
        var maxGap = 0.0;
        for (var i = 0; i < angles.Count; i++)
        {
            var a = angles[i];
            // The last gap wraps around by adding 2π to the smallest angle, so a gap across ±π is
            // measured correctly.
            var b = i + 1 < angles.Count ? angles[i + 1] : angles[0] + Math.PI * 2;
            maxGap = Math.Max(maxGap, b - a);
        }
        return Math.Max(0, 360.0 - maxGap * 180.0 / Math.PI);
    }

    /// <summary>
    /// Standard shoelace formula over consecutive pairs. The ring must repeat its first point for
    /// the closing edge to count.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> ring)
    {
        double sum = 0;
        for (var i = 0; i + 1 < ring.Count; i++)
        {
            sum += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
        }
        return sum * 0.5;
    }

    private static double DistanceSquared(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Brings an angle into [−π, π] by whole turns, so a difference of 359° becomes −1° when
    /// comparing neighbours.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        while (angle > Math.PI) angle -= Math.PI * 2;
        while (angle < -Math.PI) angle += Math.PI * 2;
        return angle;
    }

    /// <summary>
    /// Returns every distinct vertex of a closed ring when there are few enough. Otherwise it takes
    /// maxSamples of them evenly by index; n=100 with 32 samples gives indices 0, 3, 6, 9, 12, 15,
    /// 18, 21, 25 and so on.
    /// </summary>
    private static List<Point> SampleRing(IReadOnlyList<Point> closedRing, int maxSamples)
    {
        var n = Math.Max(0, closedRing.Count - 1);
        if (n <= maxSamples)
        {
            return closedRing.Take(n).ToList();
        }
        var result = new List<Point>(maxSamples);
        for (var k = 0; k < maxSamples; k++)
        {
            var i = (int)Math.Floor((double)k * n / maxSamples);
            result.Add(closedRing[Math.Min(i, n - 1)]);
        }
        return result;
    }

    /// <summary>
    /// Picks up to maxSamples edges of a closed ring, spread evenly by index like SampleRing. Each
    /// edge runs from vertex i to i+1, so the ring must repeat its first point.
    /// </summary>
    private static List<(Point A, Point B)> SampleEdges(IReadOnlyList<Point> closedRing, int maxSamples)
    {
        var n = Math.Max(0, closedRing.Count - 1);
        var result = new List<(Point A, Point B)>();
        if (n <= 0)
        {
            return result;
        }
        var count = Math.Min(n, maxSamples);
        for (var k = 0; k < count; k++)
        {
            var i = (int)Math.Floor((double)k * n / count);
            i = Math.Min(i, n - 1);
            result.Add((closedRing[i], closedRing[i + 1]));
        }
        return result;
    }

    private static Point ClosestPointOnSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A degenerate segment has no direction, so its start point is returned.
        if (len2 <= 1e-18)
        {
            return a;
        }
        var u = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        // Clamping to [0, 1] keeps the result on the segment. A point beyond B projects to B
        // itself, not onto the extended line.
        u = Math.Max(0, Math.Min(1, u));
        return new Point(a.X + u * dx, a.Y + u * dy);
    }

    private static Point Center(Rect bounds)
    {
        return new Point(bounds.Left + bounds.Width * 0.5, bounds.Top + bounds.Height * 0.5);
    }

    /// <summary>
    /// Points on an axis count as non-negative, so (0, −1) falls in quadrant 3 and (−1, 0) in
    /// quadrant 1.
    /// </summary>
    private static int Quadrant(double x, double y)
    {
        if (x >= 0 && y >= 0) return 0;
        if (x < 0 && y >= 0) return 1;
        if (x < 0 && y < 0) return 2;
        return 3;
    }

    /// <summary>
    /// Trims the name and upper-cases it with invariant culture, and prefixes "N" to names made
    /// only of digits. So " 11 " and "n11" both become "N11", names already starting with N stay as
    /// they are, other names are unchanged, and null becomes empty.
    /// </summary>
    private static string CanonicalName(string name)
    {
        var value = (name ?? string.Empty).Trim().ToUpperInvariant();
        if (value.Length == 0)
        {
            return value;
        }
        if (value[0] == 'N')
        {
            return value;
        }
        return value.All(char.IsDigit) ? "N" + value : value;
    }
}
