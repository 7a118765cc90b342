/*
 * Converts a 2D ASCII DXF drawing into an IsoDocument of pieces, drill holes and internal marks.
 * Load rejects binary files, splits the text into code/value pairs and derives a
 * millimetres-per-unit scale from $INSUNITS or a configured fallback. It then turns each supported
 * entity of the ENTITIES section into a polyline sampled in the drawing's own units. The polylines
 * may get their Y flipped, lose redundant straight segments and have open ends joined per layer,
 * and BuildDocument then nests the closed outlines into pieces with their holes or marks. The
 * curve step in _curveStepRaw is instance state that Load sets before parsing, so the curve
 * methods depend on being reached from Load.
 */
using System.Globalization;
using System.IO;
using System.Text;
using PriveVia.Models;

// Header ASCII/binary, POLYLINE bulge, ARC/CIRCLE/ELLIPSE/SPLINE piani, unità $INSUNITS e fallback mm.

namespace PriveVia.Services;

/// <summary>
/// Each Load call reads the file anew; only _curveStepRaw outlives a call, and the next Load
/// overwrites it before any curve is sampled.
/// </summary>
public sealed class DxfImportService
{
    /// <summary>
    /// Supplies the fallback scale, curve step, join tolerance, Y reversal and the nested,
    /// internal, circle and open-profile switches; this class only reads them.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Sampling step in drawing units, not millimetres, used by CurveSteps, the Catmull-Rom spans
    /// and NURBS sampling; the initial 1 applies only until Load recomputes it.
    /// </summary>
    private double _curveStepRaw = 1d;
    /// <summary>
    /// A null argument is replaced by a default AppSettings, so _settings is never null afterwards.
    /// </summary>
    public DxfImportService(AppSettings? settings = null) { _settings = settings ?? new AppSettings(); }

    /// <summary>
    /// Throws ArgumentException for a blank path, NotSupportedException for binary DXF, and
    /// InvalidDataException when there is no ENTITIES section or nothing importable; exceptions
    /// from the File calls propagate.
    /// </summary>
    public DxfImportResult Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Percorso DXF non valido.", nameof(path));
        // The probe stream is disposed before ReadAllLines opens the same file again.
        using (var probe = File.OpenRead(path))
        {
            // At most 22 bytes are read; a shorter file gives a shorter buffer, and the prefix
            // test then simply fails.
            var buffer = new byte[Math.Min(22, probe.Length)];
            probe.Read(buffer, 0, buffer.Length);
            // A file starting with this sentinel text is rejected before any attempt to read it as
            // text pairs.
            if (Encoding.ASCII.GetString(buffer).StartsWith("AutoCAD Binary DXF", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Il DXF è binario. Da Rhino esportalo come DXF ASCII usando CAM Metric oppure R12 Lines & Arcs.");
        }

        var pairs = ReadPairs(path);
        // Declared is false both when $INSUNITS is missing and when it is 0, and in both cases the
        // fallback below replaces the scale of 1 returned by ReadUnits.
        var (scale, unitsDeclared, description) = ReadUnits(pairs);
        if (!unitsDeclared)
        {
            // A non-positive fallback setting is ignored, and 1 mm per unit is used instead.
            scale = _settings.DxfImportFallbackMmPerUnit > 0 ? _settings.DxfImportFallbackMmPerUnit : 1.0;
            description = "DXF senza unità: scala di riserva " + scale.ToString("0.######", CultureInfo.InvariantCulture) + " mm/unità";
        }
        // Lo step curve è dichiarato in millimetri; internamente il DXF resta nelle unità originali.
        _curveStepRaw = Math.Max(0.000001, _settings.DxfImportCurveStepMm / Math.Max(scale, 0.000000001));
        var drafts = new List<DxfPath>();
        // Case-insensitive set of entity types that produced no path, reported sorted in the
        // result.
        var unsupported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Must run after _curveStepRaw is set: with a 0.5 mm step in an inch drawing the raw step
        // is about 0.0197 units, so an arc of radius 1 inch over π gets ceil(3.1416 / 0.0197) =
        // 160 steps.
        int entities = ParseEntities(pairs, drafts, unsupported);
        // Rhino/AutoCAD restano in millimetri ma possono usare Y verso l'alto;
        // il telaio Y-down richiede un ribaltamento coerente con tutti gli export.
        if (_settings.DxfImportReverseYAxis) ReverseYAxis(drafts);
        // Join tolerance converted from mm into drawing units with a tiny floor; for example, 0.01
        // mm in an inch drawing becomes about 0.000394. The same value drives overlap removal,
        // joining, nesting and circle recognition.
        var tolerance = Math.Max(0.0000001, _settings.DxfImportJoinToleranceMm) / Math.Max(scale, 0.000000001);
        // Overlap removal runs before joining; otherwise a duplicated segment could be chained
        // onto its twin as a path that runs back over itself.
        drafts = RemoveRedundantStraightPaths(drafts, tolerance);
        var paths = JoinOpenPaths(drafts, tolerance);
        // internalCount counts marks made from both nested closed paths and open paths; holeCount
        // counts only drill holes.
        var document = BuildDocument(path, paths, tolerance, out var internalCount, out var holeCount);
        // Closed and open path counts are taken after joining, so chained LINE entities count as
        // one path, while EntityCount includes skipped entity types.
        return new DxfImportResult { Document = document, MillimetersPerUnit = scale, UnitsDeclared = unitsDeclared, UnitDescription = description,
            EntityCount = entities, ClosedPathCount = paths.Count(p => p.Closed), OpenPathCount = paths.Count(p => !p.Closed), InternalPathCount = internalCount, HoleCount = holeCount, UnsupportedEntities = unsupported.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray() };
    }

    /// <summary>
    /// One DXF group: the integer group code and its value line, with only trailing CR/LF removed.
    /// </summary>
    private readonly record struct DxfPair(int Code, string Value);
    /// <summary>
    /// Working polyline in drawing units; once normalized, a closed path with three or more points
    /// ends with a repeat of its first point, and SourceType labels the internal marks built from
    /// it.
    /// </summary>
    private sealed class DxfPath
    {
        public List<IsoPoint> Points { get; } = new();
        public string Layer { get; set; } = "0";
        public bool Closed { get; set; }
        public string SourceType { get; set; } = string.Empty;
        // Per i cerchi importati come fori manteniamo il centro e il diametro per esportare DRILL veri.
        public IsoPoint? CircleCenter { get; set; }
        /// <summary>
        /// Set only by ParseCircle or TryRecognizeCircle; it stays 0 otherwise.
        /// </summary>
        public double CircleDiameter { get; set; }
    }

    /// <summary>
    /// Takes the lines two at a time as code then value; a pair whose first line is not an integer
    /// is skipped whole, and an odd trailing line is ignored.
    /// </summary>
    private static List<DxfPair> ReadPairs(string path)
    {
        var lines = File.ReadAllLines(path);
        var pairs = new List<DxfPair>(lines.Length / 2);
        for (int i = 0; i + 1 < lines.Length; i += 2)
            if (int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                pairs.Add(new DxfPair(code, lines[i + 1].TrimEnd('\r', '\n')));
        return pairs;
    }

    /// <summary>
    /// Finds the header variable $INSUNITS and its group 70 value, looking at most seven pairs
    /// ahead and stopping at the next variable (code 9) or marker (code 0). Known codes map to mm
    /// per unit, e.g. 1 (inches) gives 25.4 and 6 (metres) gives 1000.
    /// </summary>
    private static (double Scale, bool Declared, string Description) ReadUnits(IReadOnlyList<DxfPair> pairs)
    {
        for (int i = 0; i + 1 < pairs.Count; i++)
            if (pairs[i].Code == 9 && string.Equals(pairs[i].Value.Trim(), "$INSUNITS", StringComparison.OrdinalIgnoreCase))
                for (int j = i + 1; j < Math.Min(pairs.Count, i + 8); j++)
                {
                    if (pairs[j].Code == 9 || pairs[j].Code == 0) break;
                    // Unit 0 returns Declared false, so Load applies the fallback; any unlisted
                    // nonzero code returns Declared true with 1 mm per unit, so the fallback is
                    // not applied to it.
                    if (pairs[j].Code == 70 && int.TryParse(pairs[j].Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int unit))
                        return unit switch {
                            1 => (25.4, true, "DXF pollici"), 2 => (304.8, true, "DXF piedi"), 4 => (1.0, true, "DXF millimetri"),
                            5 => (10.0, true, "DXF centimetri"), 6 => (1000.0, true, "DXF metri"), 8 => (0.0000254, true, "DXF micropollici"),
                            9 => (0.0254, true, "DXF mil"), 10 => (914.4, true, "DXF iarde"), 13 => (0.001, true, "DXF micrometri"),
                            14 => (100.0, true, "DXF decimetri"), _ => (1.0, unit != 0, unit == 0 ? "DXF senza unità: millimetri presunti" : "unità DXF non supportata: millimetri presunti"),
                        };
                }
        // Reached when no $INSUNITS occurrence has a parsable 70 value within its window.
        return (1.0, false, "DXF senza unità: millimetri presunti");
    }

    /// <summary>
    /// Walks the ENTITIES section from one code-0 marker to the next until ENDSEC or EOF. Each
    /// entity's groups are sliced into their own list, so lookups by code cannot read a
    /// neighbouring entity's groups. Returns the number of entities met, whether or not they
    /// yielded a path.
    /// </summary>
    private int ParseEntities(IReadOnlyList<DxfPair> pairs, ICollection<DxfPath> paths, ISet<string> unsupported)
    {
        int start = FindSection(pairs, "ENTITIES");
        if (start < 0) throw new InvalidDataException("Sezione ENTITIES non trovata nel DXF.");
        int count = 0;
        int i = start;
        while (i < pairs.Count)
        {
            // Pairs before the first code-0 marker are skipped one by one.
            if (pairs[i].Code != 0) { i++; continue; }
            string type = pairs[i].Value.Trim().ToUpperInvariant();
            // EOF also stops the walk when the section has no ENDSEC.
            if (type is "ENDSEC" or "EOF") break;
            // A classic POLYLINE keeps its points in the following VERTEX entities up to SEQEND,
            // so the whole run has to be consumed here rather than entity by entity.
            if (type == "POLYLINE")
            {
                // La POLYLINE classica è una piccola macchina a stati: VERTEX hanno coordinate proprie.
                int headerEnd = FindNextZero(pairs, i + 1); var header = Slice(pairs, i + 1, headerEnd); i = headerEnd;
                // Each vertex keeps its own bulge (group 42), which shapes the segment to the next
                // vertex.
                var vertices = new List<(double X, double Y, double Bulge)>();
                while (i < pairs.Count && pairs[i].Code == 0)
                {
                    string sub = pairs[i].Value.Trim().ToUpperInvariant();
                    if (sub == "VERTEX")
                    {
                        int end = FindNextZero(pairs, i + 1); var vertex = Slice(pairs, i + 1, end);
                        // A VERTEX lacking either 10 or 20 is dropped instead of being read as the
                        // origin.
                        if (TryGetDouble(vertex, 10, out double x) && TryGetDouble(vertex, 20, out double y))
                            vertices.Add((x, y, GetDouble(vertex, 42, 0)));
                        i = end;
                        continue;
                    }
                    // After SEQEND the index moves to the next entity; any other marker ends the
                    // run without advancing, so the outer loop parses it normally.
                    if (sub == "SEQEND")
                        i = FindNextZero(pairs, i + 1);
                    break;
                }
                // Bit 1 of header flag 70 marks a closed polyline; the layer comes from the
                // header's group 8.
                var polyline = BuildPolyline(vertices, (GetInt(header, 70, 0) & 1) != 0, GetString(header, 8, "0"), "POLYLINE");
                if (polyline != null) paths.Add(polyline);
                // A POLYLINE counts once, however many VERTEX entities it has.
                count++;
                continue;
            }
            // Every other entity spans from its marker to the next code-0 pair.
            int next = FindNextZero(pairs, i + 1);
            var e = Slice(pairs, i + 1, next);
            // TEXT, POINT, MTEXT, HATCH and SOLID produce no geometry.
            DxfPath? path = type switch
            {
                "LINE" => ParseLine(e),
                "LWPOLYLINE" => ParseLightweightPolyline(e),
                "ARC" => ParseArc(e),
                "CIRCLE" => ParseCircle(e),
                "ELLIPSE" => ParseEllipse(e),
                "SPLINE" => ParseSpline(e),
                "TEXT" or "POINT" or "MTEXT" or "HATCH" or "SOLID" => null,
                _ => null,
            };
            // Those five types are skipped quietly; any other null result, including a known type
            // missing required groups, is recorded as unsupported.
            if (path != null) paths.Add(path); else if (type is not ("POINT" or "TEXT" or "MTEXT" or "HATCH" or "SOLID")) unsupported.Add(type);
            count++;
            i = next;
        }
        return count;
    }

    /// <summary>
    /// Returns the index just after the SECTION marker and its name pair, or -1; for example,
    /// (0,SECTION) and (2,ENTITIES) at indices 10 and 11 give 12.
    /// </summary>
    private static int FindSection(IReadOnlyList<DxfPair> pairs, string name)
    {
        for (int i = 0; i + 1 < pairs.Count; i++)
            if (pairs[i].Code == 0 && string.Equals(pairs[i].Value.Trim(), "SECTION", StringComparison.OrdinalIgnoreCase)
                && pairs[i + 1].Code == 2 && string.Equals(pairs[i + 1].Value.Trim(), name, StringComparison.OrdinalIgnoreCase))
                return i + 2;
        return -1;
    }
    /// <summary>
    /// Index of the next code-0 pair at or after start, or pairs.Count when none is left.
    /// </summary>
    private static int FindNextZero(IReadOnlyList<DxfPair> pairs, int start) { int i = start; while (i < pairs.Count && pairs[i].Code != 0) i++; return i; }
    /// <summary>
    /// Copies the half-open range [start, end), clipped to the list.
    /// </summary>
    private static List<DxfPair> Slice(IReadOnlyList<DxfPair> pairs, int start, int end) { var result = new List<DxfPair>(Math.Max(0, end - start)); for (int i = start; i < end && i < pairs.Count; i++) result.Add(pairs[i]); return result; }

    /// <summary>
    /// Requires all four of groups 10, 20, 11 and 21; Z groups are not read, so the line is taken
    /// in XY.
    /// </summary>
    private static DxfPath? ParseLine(IReadOnlyList<DxfPair> e)
    { if (!TryGetDouble(e, 10, out double x1) || !TryGetDouble(e, 20, out double y1) || !TryGetDouble(e, 11, out double x2) || !TryGetDouble(e, 21, out double y2)) return null; var p = NewPath(e, "LINE"); p.Points.Add(new IsoPoint(x1, y1)); p.Points.Add(new IsoPoint(x2, y2)); return p; }

    /// <summary>
    /// Each code 10 starts a vertex, and the 20 and 42 groups before the next 10 give its Y and
    /// bulge, with 0 for either when absent.
    /// </summary>
    private DxfPath? ParseLightweightPolyline(IReadOnlyList<DxfPair> e)
    {
        var vertices = new List<(double X, double Y, double Bulge)>();
        for (int i = 0; i < e.Count; i++)
        {
            if (e[i].Code != 10 || !TryNumber(e[i].Value, out double x)) continue;
            double y = 0, bulge = 0;
            for (int j = i + 1; j < e.Count && e[j].Code != 10; j++)
            {
                if (e[j].Code == 20 && TryNumber(e[j].Value, out double parsedY)) y = parsedY;
                if (e[j].Code == 42 && TryNumber(e[j].Value, out double parsedBulge)) bulge = parsedBulge;
            }
            vertices.Add((x, y, bulge));
        }
        return BuildPolyline(vertices, (GetInt(e, 70, 0) & 1) != 0, GetString(e, 8, "0"), "LWPOLYLINE");
    }

    /// <summary>
    /// A closed polyline gets an extra segment from the last vertex back to the first, using the
    /// last vertex's bulge. Returns null for fewer than two vertices or when normalization leaves
    /// fewer than two points.
    /// </summary>
    private DxfPath? BuildPolyline(IReadOnlyList<(double X, double Y, double Bulge)> vertices, bool closed, string layer, string sourceType)
    {
        if (vertices.Count < 2) return null;
        var path = new DxfPath { Layer = layer, SourceType = sourceType, Closed = closed };
        int segments = closed ? vertices.Count : vertices.Count - 1;
        for (int i = 0; i < segments; i++)
        {
            var a = vertices[i]; var b = vertices[(i + 1) % vertices.Count];
            // The start point is added once; each segment then adds only its own end points, so
            // shared vertices are not doubled.
            if (path.Points.Count == 0) path.Points.Add(new IsoPoint(a.X, a.Y));
            if (Math.Abs(a.Bulge) <= 0.0000001) path.Points.Add(new IsoPoint(b.X, b.Y));
            else AppendBulgeArc(path.Points, a.X, a.Y, b.X, b.Y, a.Bulge);
        }
        // An open polyline whose segments all added nothing, such as zero-chord bulge arcs, still
        // gets its last vertex as a second point.
        if (!closed && path.Points.Count == 1) path.Points.Add(new IsoPoint(vertices[^1].X, vertices[^1].Y));
        NormalizePath(path, 0.0000001); return path.Points.Count < 2 ? null : path;
    }
    /// <summary>
    /// Bulge is tan(sweep/4), so theta = 4·atan(bulge) and radius = chord / (2·sin(|theta|/2)); the
    /// center is offset from the chord midpoint along its left normal by the signed distance chord
    /// / (2·tan(theta/2)). Example: bulge 1 on (0,0)–(2,0) gives theta π, radius 1 and distance
    /// about 0, a half circle about (1,0). A zero-length chord adds nothing, and only points after
    /// the start are appended.
    /// </summary>
    private void AppendBulgeArc(List<IsoPoint> points, double x1, double y1, double x2, double y2, double bulge)
    {
        double chord = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)); if (chord <= 0.0000001) return;
        double theta = 4 * Math.Atan(bulge); double radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
        double mx = (x1 + x2) / 2, my = (y1 + y2) / 2; double nx = -(y2 - y1) / chord, ny = (x2 - x1) / chord;
        double distance = chord / (2 * Math.Tan(theta / 2)); double cx = mx + nx * distance, cy = my + ny * distance;
        // Arc length radius·|theta| sets the step count; radius 1, theta π and a raw step of 0.1
        // give 32 steps.
        double start = Math.Atan2(y1 - cy, x1 - cx); int steps = CurveSteps(radius, Math.Abs(theta));
        for (int s = 1; s <= steps; s++) { double a = start + theta * s / steps; points.Add(new IsoPoint(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a))); }
    }

    /// <summary>
    /// ARC angles 50 and 51 are degrees swept counterclockwise, with 360 as the default end; the
    /// end is raised by 360 until it passes the start, so 350→10 becomes 350→370, a 20° arc.
    /// Passing axisY 0 makes SampleEllipse draw a plain circle of radius r.
    /// </summary>
    private DxfPath? ParseArc(IReadOnlyList<DxfPair> e)
    { if (!TryGetDouble(e, 10, out double cx) || !TryGetDouble(e, 20, out double cy) || !TryGetDouble(e, 40, out double r) || r <= 0) return null; double start = GetDouble(e, 50, 0), end = GetDouble(e, 51, 360); while (end <= start) end += 360; return SampleEllipse(e, cx, cy, r, 0, r, start, end, false, "ARC"); }
    /// <summary>
    /// Sampled as a closed 0–360° loop whose last sample repeats the first; center and diameter are
    /// kept from the entity, so a nested circle can become a drill hole without any shape fitting.
    /// </summary>
    private DxfPath? ParseCircle(IReadOnlyList<DxfPair> e)
    { if (!TryGetDouble(e, 10, out double cx) || !TryGetDouble(e, 20, out double cy) || !TryGetDouble(e, 40, out double r) || r <= 0) return null; var p = SampleEllipse(e, cx, cy, r, 0, r, 0, 360, true, "CIRCLE"); p.CircleCenter = new IsoPoint(cx, cy); p.CircleDiameter = r * 2; return p; }
    /// <summary>
    /// Reads center 10/20, the major-axis end relative to the center 11/21, the axis ratio 40, and
    /// start/end parameters 41/42 in radians. Points on the axis-aligned ellipse are rotated by the
    /// major axis angle, and a sweep within 0.0001 of 2π counts as closed. The step count uses the
    /// larger axis as radius with a floor of 12, and a zero major axis gives null.
    /// </summary>
    private DxfPath? ParseEllipse(IReadOnlyList<DxfPair> e)
    { if (!TryGetDouble(e, 10, out double cx) || !TryGetDouble(e, 20, out double cy) || !TryGetDouble(e, 11, out double mx) || !TryGetDouble(e, 21, out double my)) return null; double ratio = Math.Abs(GetDouble(e, 40, 1)), start = GetDouble(e, 41, 0), end = GetDouble(e, 42, Math.PI * 2); while (end <= start) end += Math.PI * 2; bool closed = Math.Abs(end - start - Math.PI * 2) <= 0.0001; double major = Math.Sqrt(mx * mx + my * my); if (major <= 0.0000001) return null; double rotation = Math.Atan2(my, mx); double minor = major * ratio; var path = NewPath(e, "ELLIPSE"); path.Closed = closed; int steps = Math.Max(12, CurveSteps(Math.Max(major, minor), Math.Abs(end - start))); for (int i = 0; i <= steps; i++) { double a = start + (end - start) * i / steps; double ox = major * Math.Cos(a), oy = minor * Math.Sin(a); path.Points.Add(new IsoPoint(cx + ox * Math.Cos(rotation) - oy * Math.Sin(rotation), cy + ox * Math.Sin(rotation) + oy * Math.Cos(rotation))); } NormalizePath(path, 0.0000001); return path; }
    /// <summary>
    /// Samples steps + 1 points, both ends included, rotating the vector (axisX, axisY) by each
    /// angle; closed curves get at least three steps, so the loop has at least three corners.
    /// </summary>
    private DxfPath SampleEllipse(IReadOnlyList<DxfPair> e, double cx, double cy, double axisX, double axisY, double radius, double startDegrees, double endDegrees, bool closed, string sourceType)
    { var path = NewPath(e, sourceType); path.Closed = closed; int steps = CurveSteps(radius, DegreesToRadians(Math.Abs(endDegrees - startDegrees))); if (closed) steps = Math.Max(3, steps); for (int i = 0; i <= steps; i++) { double a = DegreesToRadians(startDegrees + (endDegrees - startDegrees) * i / steps); path.Points.Add(new IsoPoint(cx + axisX * Math.Cos(a) - axisY * Math.Sin(a), cy + axisY * Math.Cos(a) + axisX * Math.Sin(a))); } NormalizePath(path, 0.0000001); return path; }
    /// <summary>
    /// Evaluates the NURBS exactly when control points 10/20, knots 40 and weights 41 allow it.
    /// Otherwise it draws a Catmull-Rom curve through the fit points 11/21, or through the control
    /// points when fewer than two fit points exist. Degree comes from 71 with 3 as default, and
    /// closed is bit 1 of 70.
    /// </summary>
    private DxfPath? ParseSpline(IReadOnlyList<DxfPair> e)
    {
        var path = NewPath(e, "SPLINE");
        bool closed = (GetInt(e, 70, 0) & 1) != 0;
        path.Closed = closed;
        // Preferenza: curva NURBS autentica. Knots e weights vengono interpretati con
        // l'algoritmo standard e valutati in coordinate omogenee quando presenti, quindi anche le curve
        // razionali mantengono il peso dei punti di controllo.
        var controlPoints = ReadRepeatedPoints(e, 10, 20);
        var knots = ReadRepeatedScalars(e, 40);
        var weights = ReadRepeatedScalars(e, 41);
        int degree = GetInt(e, 71, 3);
        // On success the NURBS points are used as they are, without the fit-point path.
        if (TrySampleNurbs(controlPoints, knots, weights, degree, path.Points))
        {
            NormalizePath(path, 0.0000001);
            return path.Points.Count >= 2 ? path : null;
        }
        var fit = ReadRepeatedPoints(e, 11, 21);
        if (fit.Count < 2) fit = controlPoints; if (fit.Count < 2) return null;
        // Catmull-Rom needs a neighbour on each side of every span, so open curves repeat their
        // end points and closed curves wrap as last, all, first, second; three open fit points
        // give five controls and two spans, fit0→fit1 and fit1→fit2.
        var controls = new List<IsoPoint>(fit.Count + 3);
        if (closed) { controls.Add(fit[^1].Clone()); controls.AddRange(fit.Select(p => p.Clone())); controls.Add(fit[0].Clone()); controls.Add(fit[Math.Min(1, fit.Count - 1)].Clone()); }
        else { controls.Add(fit[0].Clone()); controls.AddRange(fit.Select(p => p.Clone())); controls.Add(fit[^1].Clone()); }
        if (controls.Count < 4) path.Points.AddRange(controls.Select(p => p.Clone())); else
        {
            for (int i = 0; i + 3 < controls.Count; i++)
            {
                var p0 = controls[i]; var p1 = controls[i + 1]; var p2 = controls[i + 2]; var p3 = controls[i + 3];
                // Each span runs from p1 to p2 with at least four samples, and more when the chord
                // exceeds the step.
                int segments = Math.Max(4, (int)Math.Ceiling(Distance(p1, p2) / Math.Max(_curveStepRaw, 0.000001)));
                // Uniform Catmull-Rom with factor 0.5; t stays below 1, so each span's end point
                // is supplied by the next span's start.
                for (int s = 0; s < segments; s++) { double t = s / (double)segments, tt = t*t, ttt=tt*t; path.Points.Add(new IsoPoint(0.5*(2*p1.X+(-p0.X+p2.X)*t+(2*p0.X-5*p1.X+4*p2.X-p3.X)*tt+(-p0.X+3*p1.X-3*p2.X+p3.X)*ttt), 0.5*(2*p1.Y+(-p0.Y+p2.Y)*t+(2*p0.Y-5*p1.Y+4*p2.Y-p3.Y)*tt+(-p0.Y+3*p1.Y-3*p2.Y+p3.Y)*ttt))); }
            }
            // controls[^2] is the final curve point: the last fit point for open curves, and the
            // first fit point for closed ones, which closes the loop.
            path.Points.Add(controls[^2].Clone());
        }
        NormalizePath(path, 0.0000001);
        return path.Points.Count >= 2 ? path : null;
    }

    /// <summary>
    /// Collects every parsable value of the code in order, since knots and weights repeat one group
    /// code.
    /// </summary>
    private static List<double> ReadRepeatedScalars(IReadOnlyList<DxfPair> e, int code)
    {
        var values = new List<double>();
        foreach (var pair in e)
            if (pair.Code == code && TryNumber(pair.Value, out double v))
                values.Add(v);
        return values;
    }

    /// <summary>
    /// Evaluates a possibly rational NURBS with de Boor's algorithm in homogeneous coordinates. n
    /// is the last control index, so at least n + degree + 2 knots are needed; four points of
    /// degree 3 need eight, such as 0,0,0,0,1,1,1,1, giving the domain [knots[3], knots[4]] =
    /// [0,1]. The sample count is the control polygon length over the step, clamped to 8..20000.
    /// </summary>
    private bool TrySampleNurbs(IReadOnlyList<IsoPoint> controlPoints, IReadOnlyList<double> knots, IReadOnlyList<double> weights, int degree, ICollection<IsoPoint> output)
    {
        int n = controlPoints.Count - 1;
        if (n < 1 || degree < 1 || degree > n || knots.Count < n + degree + 2)
            return false;

        double u0 = knots[degree], u1 = knots[n + 1];
        if (!double.IsFinite(u0) || !double.IsFinite(u1) || u1 <= u0)
            return false;

        double estimatedLength = 0;
        for (int i = 0; i < n; i++)
            estimatedLength += Distance(controlPoints[i], controlPoints[i + 1]);
        int samples = Math.Max(8, Math.Min(20000, (int)Math.Ceiling(estimatedLength / Math.Max(_curveStepRaw, 0.000001))));
        for (int s = 0; s <= samples; s++)
        {
            // The last sample takes u1 exactly, so rounding cannot stop short of the curve end.
            double u = s == samples ? u1 : u0 + (u1 - u0) * s / samples;
            int span = FindKnotSpan(n, degree, u, knots);
            var R = new (double X, double Y, double Z)[degree + 1];
            for (int j = 0; j <= degree; j++)
            {
                int index = span - degree + j;
                // A missing or non-finite weight counts as 1, so a spline without 41 groups is
                // evaluated as non-rational.
                double w = index < weights.Count && double.IsFinite(weights[index]) ? weights[index] : 1;
                R[j] = (controlPoints[index].X * w, controlPoints[index].Y * w, w);
            }

            // Each level r blends neighbours with alpha = (u − knots[left]) / span width; a
            // zero-width span from repeated knots uses alpha 0 instead of dividing by zero.
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--)
                {
                    int left = span - degree + j;
                    double den = knots[left + degree - r + 1] - knots[left];
                    double alpha = Math.Abs(den) <= 1e-12 ? 0 : (u - knots[left]) / den;
                    R[j] = ((1 - alpha) * R[j - 1].X + alpha * R[j].X,
                            (1 - alpha) * R[j - 1].Y + alpha * R[j].Y,
                            (1 - alpha) * R[j - 1].Z + alpha * R[j].Z);
                }
            var point = R[degree];
            // Converting back divides by the blended weight, so a near-zero weight aborts with
            // false.
            if (Math.Abs(point.Z) <= 1e-12)
                return false;
            output.Add(new IsoPoint(point.X / point.Z, point.Y / point.Z));
        }
        return output.Count >= 2;
    }

    /// <summary>
    /// Binary search for k with knots[k] ≤ u &lt; knots[k+1], clamped to degree and n at the domain
    /// ends; knots 0,0,0,0,1,1,1,1, degree 3 and u 0.5 give 3.
    /// </summary>
    private static int FindKnotSpan(int n, int degree, double u, IReadOnlyList<double> knots)
    {
        if (u >= knots[n + 1]) return n;
        if (u <= knots[degree]) return degree;
        int low = degree, high = n + 1, mid = (low + high) / 2;
        while (u < knots[mid] || u >= knots[mid + 1])
        {
            if (u < knots[mid]) high = mid; else low = mid;
            mid = (low + high) / 2;
        }
        return mid;
    }
    /// <summary>
    /// Pairs each x group with the first y group after it and before the next x; an x without a y
    /// yields no point.
    /// </summary>
    private static List<IsoPoint> ReadRepeatedPoints(IReadOnlyList<DxfPair> e, int xCode, int yCode)
    {
        var result = new List<IsoPoint>();
        for (int i = 0; i < e.Count; i++)
        {
            if (e[i].Code != xCode || !TryNumber(e[i].Value, out double x)) continue;
            for (int j = i + 1; j < e.Count && e[j].Code != xCode; j++)
                if (e[j].Code == yCode && TryNumber(e[j].Value, out double y)) { result.Add(new IsoPoint(x, y)); break; }
        }
        return result;
    }

    /// <summary>
    /// Chains open paths of the same layer whose ends meet within tolerance, reversing a path when
    /// needed; closed paths pass through unchanged, and open paths under two points are dropped.
    /// After each merge the scan restarts, because the current ends have moved. Example:
    /// (0,0)–(10,0) and (10,5)–(10,0) join as (0,0),(10,0),(10,5).
    /// </summary>
    private static List<DxfPath> JoinOpenPaths(IEnumerable<DxfPath> source, double tolerance)
    {
        var closed = source.Where(p => p.Closed).ToList(); var open = source.Where(p => !p.Closed && p.Points.Count >= 2).ToList(); var result = new List<DxfPath>(closed);
        while (open.Count > 0)
        {
            var current = open[0]; open.RemoveAt(0); bool changed;
            do { changed = false; for (int i = 0; i < open.Count; i++) { var other = open[i]; if (!string.Equals(current.Layer, other.Layer, StringComparison.OrdinalIgnoreCase)) continue; var cs = current.Points[0]; var ce = current.Points[^1]; var os = other.Points[0]; var oe = other.Points[^1];
                if (Distance(ce, os) <= tolerance) { Append(current.Points, other.Points, false); }
                else if (Distance(ce, oe) <= tolerance) { Append(current.Points, other.Points, true); }
                else if (Distance(cs, oe) <= tolerance) { Prepend(current.Points, other.Points, false); }
                else if (Distance(cs, os) <= tolerance) { Prepend(current.Points, other.Points, true); }
                else continue; open.RemoveAt(i); changed = true; break; } } while (changed);
            // A chain of at least three points whose ends meet becomes closed, and its last point
            // is snapped onto the first so the outline closes exactly.
            if (current.Points.Count >= 3 && Distance(current.Points[0], current.Points[^1]) <= tolerance) { current.Closed = true; current.Points[^1] = current.Points[0].Clone(); }
            // Only 5% of the join tolerance is used here, so only near-coincident points are
            // merged.
            NormalizePath(current, tolerance * 0.05); result.Add(current);
        }
        return result;
    }

    /// <summary>
    /// Drops open two-point segments on a layer that are shorter than tolerance, match an earlier
    /// segment end to end in either direction, or are covered by the union of at least two other
    /// collinear segments. Candidates need both ends within tolerance of the line, and their
    /// projections are clipped to [0, length]. Removed segments no longer count as cover, so order
    /// matters: with 0–10 listed before 0–6 and 5–10, 0–10 goes and the other two stay.
    /// </summary>
    private static List<DxfPath> RemoveRedundantStraightPaths(List<DxfPath> source, double tolerance)
    {
        var remove = new HashSet<int>();
        for (int i = 0; i < source.Count; i++)
        {
            var path = source[i];
            if (path.Closed || path.Points.Count != 2)
                continue;
            var start = path.Points[0];
            var end = path.Points[1];
            double length = Distance(start, end);
            if (length <= tolerance)
            {
                remove.Add(i);
                continue;
            }
            double ux = (end.X - start.X) / length;
            double uy = (end.Y - start.Y) / length;
            var intervals = new List<(double Start, double End)>();
            bool identicalDuplicateExists = false;
            int coveringPaths = 0;
            for (int j = 0; j < source.Count; j++)
            {
                if (j == i || remove.Contains(j)) continue;
                var other = source[j];
                if (other.Closed || other.Points.Count != 2 || !string.Equals(path.Layer, other.Layer, StringComparison.OrdinalIgnoreCase)) continue;
                var candidateStart = other.Points[0];
                var candidateEnd = other.Points[1];
                double startDistance = DistanceFromLine(candidateStart, start, ux, uy);
                double endDistance = DistanceFromLine(candidateEnd, start, ux, uy);
                if (startDistance > tolerance || endDistance > tolerance) continue;
                // Distanze con segno sulla stessa retta.
                double startProjection = ((candidateStart.X-start.X)*ux + (candidateStart.Y-start.Y)*uy);
                double endProjection = ((candidateEnd.X-start.X)*ux + (candidateEnd.Y-start.Y)*uy);
                double intervalStart = Math.Max(0, Math.Min(startProjection, endProjection));
                double intervalEnd = Math.Min(length, Math.Max(startProjection, endProjection));
                // Overlaps thinner than 5% of tolerance, such as segments that only touch at an
                // end, are ignored.
                if (intervalEnd < intervalStart + tolerance * 0.05) continue;
                bool sameDirection = Distance(start, candidateStart) <= tolerance && Distance(end, candidateEnd) <= tolerance;
                bool reverseDirection = Distance(start, candidateEnd) <= tolerance && Distance(end, candidateStart) <= tolerance;
                // Of two segments matching end to end, only the one with the lower index is kept.
                if ((sameDirection || reverseDirection) && j < i)
                { identicalDuplicateExists = true; break; }
                intervals.Add((intervalStart, intervalEnd));
                coveringPaths++;
            }
            if (identicalDuplicateExists || (coveringPaths >= 2 && CoversInterval(intervals, length, tolerance)))
                remove.Add(i);
        }
        return source.Where((_, index) => !remove.Contains(index)).ToList();
    }

    /// <summary>
    /// Perpendicular distance from the line through origin with unit direction (ux, uy), via the 2D
    /// cross product.
    /// </summary>
    private static double DistanceFromLine(IsoPoint point, IsoPoint origin, double ux, double uy) => Math.Abs((point.X - origin.X) * uy - (point.Y - origin.Y) * ux);

    /// <summary>
    /// Sorts the list in place, then sweeps from 0 while allowing gaps up to tolerance, and
    /// succeeds once coverage reaches length − tolerance; for length 10, [5,10] and [0,6] sort to
    /// 0–6 and 5–10 and reach 10.
    /// </summary>
    private static bool CoversInterval(List<(double Start, double End)> intervals, double length, double tolerance)
    {
        if (intervals.Count == 0) return false;
        intervals.Sort((left, right) => left.Start.CompareTo(right.Start));
        double covered = intervals[0].Start <= tolerance ? intervals[0].End : 0;
        foreach (var interval in intervals)
        {
            if (interval.Start > covered + tolerance) break;
            covered = Math.Max(covered, interval.End);
        }
        return covered >= length - tolerance;
    }
    /// <summary>
    /// Appends addition, reversed if asked, without its first point, which repeats target's current
    /// end.
    /// </summary>
    private static void Append(List<IsoPoint> target, IReadOnlyList<IsoPoint> addition, bool reverse) { var items = reverse ? addition.Reverse() : addition; bool first = true; foreach (var p in items) { if (first) { first = false; continue; } target.Add(p.Clone()); } }
    /// <summary>
    /// Prepends addition, reversed if asked, without its last point, which repeats target's current
    /// start.
    /// </summary>
    private static void Prepend(List<IsoPoint> target, IReadOnlyList<IsoPoint> addition, bool reverse) { var items = (reverse ? addition.Reverse() : addition).Select(p => p.Clone()).ToList(); if (items.Count > 0) items.RemoveAt(items.Count - 1); target.InsertRange(0, items); }

    /// <summary>
    /// Sorts closed outlines by area, largest first, and sorts them by nesting depth: even depth
    /// becomes a piece, and odd depth a nested path. Nested and open paths then go to the smallest
    /// piece that contains them, as drill holes or internal marks. Leftover open paths may become
    /// pieces of their own.
    /// </summary>
    private IsoDocument BuildDocument(string sourcePath, IReadOnlyList<DxfPath> paths, double tolerance, out int internalPathCount, out int holeCount)
    {
        var doc = new IsoDocument { SourcePath = sourcePath };
        // Closed outlines with fewer than four points are left out of every list below.
        var outer = paths.Where(p => p.Closed && p.Points.Count >= 4).OrderByDescending(p => Math.Abs(SignedArea(p.Points))).ToList();
        var piecePaths = new List<DxfPath>();
        var nestedPaths = new List<DxfPath>();
        foreach (var path in outer)
        {
            var probe = path.Points[0];
            // Depth is the number of strictly larger closed outlines that contain the path's first
            // point; with the setting off, every closed outline is a piece.
            int containers = _settings.DxfImportNestedClosedAsInternal
                ? outer.Count(other => !ReferenceEquals(other,path)&&Math.Abs(SignedArea(other.Points))>Math.Abs(SignedArea(path.Points))+tolerance&&PointInPolygon(probe,other.Points))
                : 0;
            // Un profilo chiuso contenuto in un numero dispari di altri profili chiusi è interno:
            // diventa foro o traccia del pezzo più piccolo che lo contiene.
            if ((containers % 2) == 1) nestedPaths.Add(path);
            else piecePaths.Add(path);
        }
        int index = 1; var owners = new Dictionary<DxfPath, IsoPiece>();
        foreach (var path in piecePaths)
        {
            var piece = new IsoPiece { Name = BuildPieceName(path.Layer, index++) };
            foreach (var p in path.Points) piece.Contour.Add(p.Clone());
            if (piece.Contour.Count > 1 && Distance(piece.Contour[0], piece.Contour[^1]) > tolerance) piece.Contour.Add(piece.Contour[0].Clone());
            // The original contour is saved after closing, and owners maps each piece path to its
            // piece for the lookups below.
            piece.SaveOriginalContour(); doc.Pieces.Add(piece); owners[path] = piece;
        }
        internalPathCount = 0; holeCount = 0;
        foreach (var path in nestedPaths)
        {
            // With internal paths disabled, nested closed outlines are dropped instead of becoming
            // pieces.
            if (!_settings.DxfImportInternalPaths) continue;
            // A nested path whose first point lies in no piece outline is dropped.
            var owner = FindSmallestContainingOwner(path.Points[0], piecePaths, owners);
            if (owner == null) continue;
            // Outlines not from CIRCLE, such as a polyline of two bulged halves, may still qualify
            // by shape.
            if (_settings.DxfImportCirclesAsHoles && path.CircleCenter == null) TryRecognizeCircle(path, tolerance);
            // Cerchio eseguibile: lo teniamo come DRILL vero e non come linea da seguire.
            // Così il post può emettere la macro foro ISO coerente con la macchina.
            if (_settings.DxfImportCirclesAsHoles && path.CircleCenter is not null && path.CircleDiameter > 0)
            {
                owner.Holes.Add(new IsoHole { Center = path.CircleCenter.Clone(), Diameter = path.CircleDiameter, Type = IsoHoleType.Drill });
                holeCount++;
            }
            else
            {
                AddInternalSegments(owner, path, "DXF " + path.SourceType + " LAYER=" + path.Layer);
                internalPathCount++;
            }
        }
        foreach (var path in paths.Where(p => !p.Closed && p.Points.Count >= 2))
        {
            // Le entità aperte vengono unite prima della classificazione. Una traccia il cui
            // punto medio cade dentro un pezzo resta interna a quel pezzo.
            var owner = FindSmallestContainingOwner(path.Points[path.Points.Count / 2], piecePaths, owners);
            // An open path inside a piece also falls through to the open-profile branch when
            // internal paths are disabled.
            if (owner != null && _settings.DxfImportInternalPaths)
            { AddInternalSegments(owner, path, "DXF " + path.SourceType + " LAYER=" + path.Layer); internalPathCount++; }
            else if (_settings.DxfImportKeepOpenProfiles)
            { // Profilo aperto residuo: diventa un pezzo a sé.
                // Open pieces keep their points as drawn and are not closed; their numbers
                // continue the index shared with closed pieces.
                var open = new IsoPiece { Name = "DXF_OPEN_" + (index++).ToString(CultureInfo.InvariantCulture) }; foreach (var p in path.Points) open.Contour.Add(p.Clone()); open.SaveOriginalContour(); doc.Pieces.Add(open);
            }
        }
        if (doc.Pieces.Count == 0) throw new InvalidDataException("Il DXF non contiene contorni 2D importabili.");
        return doc;
    }

    // Un arco DXF non definisce sempre un intero cerchio; questo riconoscimento deve restare prudente.
    private static bool TryRecognizeCircle(DxfPath path, double tolerance)
    {
        // Accepts only closed paths with at least eight points whose bounding box is square within
        // max(2·tolerance, 0.25% of its size), and whose points all lie within max(2·tolerance,
        // 0.25% of the average radius) of the average distance from the box center. For radius 10
        // and tolerance 0.001, that allowance is 0.025. On success it stores the center and
        // diameter on the path.
        if (!path.Closed || path.Points.Count < 8) return false;
        double minX = path.Points.Min(p => p.X), maxX = path.Points.Max(p => p.X), minY = path.Points.Min(p => p.Y), maxY = path.Points.Max(p => p.Y);
        double width = maxX - minX, height = maxY - minY;
        if (width <= tolerance || height <= tolerance || Math.Abs(width - height) > Math.Max(tolerance * 2, Math.Max(width, height) * 0.0025)) return false;
        var center = new IsoPoint((minX + maxX) / 2, (minY + maxY) / 2);
        double averageRadius = path.Points.Average(p => Distance(center, p));
        double allowed = Math.Max(tolerance * 2, averageRadius * 0.0025);
        if (path.Points.Any(p => Math.Abs(Distance(center, p) - averageRadius) > allowed)) return false;
        path.CircleCenter = center;
        path.CircleDiameter = averageRadius * 2; return true;
    }
    /// <summary>
    /// Picks the smallest-area outline containing the point, so a mark inside nested pieces goes to
    /// the innermost one.
    /// </summary>
    private static IsoPiece? FindSmallestContainingOwner(IsoPoint point, IReadOnlyList<DxfPath> outer, IReadOnlyDictionary<DxfPath, IsoPiece> owners)
    {
        DxfPath? best = null; double bestArea = double.PositiveInfinity;
        foreach (var candidate in outer)
        {
            double area = Math.Abs(SignedArea(candidate.Points));
            if (area < bestArea && PointInPolygon(point, candidate.Points)) { best = candidate; bestArea = area; }
        }
        return best != null && owners.TryGetValue(best, out var owner) ? owner : null;
    }
    /// <summary>
    /// Each consecutive point pair becomes one InternalMark segment labelled with source; pairs
    /// closer than 1e-7 are skipped.
    /// </summary>
    private static void AddInternalSegments(IsoPiece owner, DxfPath path, string source)
    { for (int i = 0; i + 1 < path.Points.Count; i++) { var a = path.Points[i]; var b = path.Points[i + 1]; if (Distance(a, b) <= 0.0000001) continue; owner.Segments.Add(new IsoSegment { A = a.Clone(), B = b.Clone(), Type = IsoEntityType.InternalMark, OriginalLine = source }); } }

    /// <summary>
    /// Layer "0" or blank gives "DXF"; otherwise only letters, digits, '-' and '_' are kept, so
    /// layer "Part A/1" with index 3 becomes "PartA1_3".
    /// </summary>
    private static string BuildPieceName(string layer, int index) { var clean = string.IsNullOrWhiteSpace(layer) || layer == "0" ? "DXF" : new string(layer.Where(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_').ToArray()); if (string.IsNullOrWhiteSpace(clean)) clean = "DXF"; return clean + "_" + index.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// The layer comes from the entity's group 8, or "0" when it is missing.
    /// </summary>
    private static DxfPath NewPath(IReadOnlyList<DxfPair> e, string sourceType) => new() { Layer = GetString(e, 8, "0"), SourceType = sourceType };
    /// <summary>
    /// Removes points within tolerance of their predecessor, walking backwards so removals don't
    /// shift unvisited indices; a closed path of three or more points then gets its first point
    /// appended if its ends are apart.
    /// </summary>
    private static void NormalizePath(DxfPath path, double tolerance)
    { for (int i = path.Points.Count - 1; i > 0; i--) if (Distance(path.Points[i - 1], path.Points[i]) <= tolerance) path.Points.RemoveAt(i); if (path.Closed && path.Points.Count >= 3 && Distance(path.Points[0], path.Points[^1]) > tolerance) path.Points.Add(path.Points[0].Clone()); }
    /// <summary>
    /// Even-odd crossing test with a ray toward +X; the 1e-12 term keeps horizontal edges from
    /// dividing by zero.
    /// </summary>
    private static bool PointInPolygon(IsoPoint point, IReadOnlyList<IsoPoint> polygon)
    {
        bool inside = false; int count = polygon.Count;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            var a = polygon[i]; var b = polygon[j];
            bool crosses = (a.Y > point.Y) != (b.Y > point.Y);
            if (crosses && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y + 1e-12) + a.X) inside = !inside;
        }
        return inside;
    }
    /// <summary>
    /// Shoelace sum over consecutive pairs without wrapping, so it is right only when the last
    /// point repeats the first; (0,0),(1,0),(1,1),(0,1),(0,0) gives 1. Callers take the absolute
    /// value, so orientation and the Y flip don't affect it.
    /// </summary>
    private static double SignedArea(IReadOnlyList<IsoPoint> points) { double sum = 0; for (int i = 0; i + 1 < points.Count; i++) sum += points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y; return sum * 0.5; }
    private static double Distance(IsoPoint a, IsoPoint b) { double dx = b.X - a.X, dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy); }
    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
    /// <summary>
    /// Arc length over the raw step, rounded up and clamped to 2..20000.
    /// </summary>
    private int CurveSteps(double radius, double sweepRadians)
    { double length = Math.Abs(radius * sweepRadians); return Math.Max(2, Math.Min(20000, (int)Math.Ceiling(length / Math.Max(_curveStepRaw, 0.000001)))); }
    /// <summary>
    /// Negates Y in place on every point and on stored circle centers, so drill holes stay aligned
    /// with their outlines.
    /// </summary>
    private static void ReverseYAxis(IEnumerable<DxfPath> paths)
    { foreach (var path in paths) { foreach (var p in path.Points) p.Y = -p.Y; if (path.CircleCenter != null) path.CircleCenter.Y = -path.CircleCenter.Y; } }
    /// <summary>
    /// The first group with the code and a parsable number wins; later repeats are ignored.
    /// </summary>
    private static bool TryGetDouble(IReadOnlyList<DxfPair> pairs, int code, out double value)
    { for (int i=0;i<pairs.Count;i++) if (pairs[i].Code == code && TryNumber(pairs[i].Value, out value)) return true; value=0; return false; }
    private static double GetDouble(IReadOnlyList<DxfPair> pairs, int code, double fallback) => TryGetDouble(pairs, code, out var v) ? v : fallback;
    /// <summary>
    /// The value must parse as an integer; a value such as "1.0" is skipped, and the search goes
    /// on.
    /// </summary>
    private static int GetInt(IReadOnlyList<DxfPair> pairs, int code, int fallback) { for (int i=0;i<pairs.Count;i++) if (pairs[i].Code==code && int.TryParse(pairs[i].Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return v; return fallback; }
    /// <summary>
    /// Returns the first matching group even when its value is empty.
    /// </summary>
    private static string GetString(IReadOnlyList<DxfPair> pairs, int code, string fallback) { for (int i=0;i<pairs.Count;i++) if (pairs[i].Code==code) return pairs[i].Value.Trim(); return fallback; }
    /// <summary>
    /// Uses the invariant culture, so a decimal comma does not parse.
    /// </summary>
    private static bool TryNumber(string text, out double value) => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
