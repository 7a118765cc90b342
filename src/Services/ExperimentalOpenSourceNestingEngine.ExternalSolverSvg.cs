/*
 * Reads an SVG written by an external nesting solver, turns each readable path element into
 * millimetre points, and checks the result against the expected piece list.
 * AnalyzeExternalSolverSvgFile659 takes one viewBox-to-millimetre scale from the root element.
 * TryParseExternalPath659 then flattens each path through its inherited transforms into points,
 * bounds and area. Paths are matched to expected pieces by id attributes when any of them match,
 * and otherwise greedily by size and area. BuildExternalSolverReport659 turns the analyses into a
 * plain-text report, and NaturalPieceKey659 gives every id list its numeric-aware order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    private static ExternalSolverFileAnalysis659 AnalyzeExternalSolverSvgFile659(string file, IReadOnlyList<ExternalExpectedPiece659> expected, double stripHeightMm)
    {
        var analysis = new ExternalSolverFileAnalysis659 { FilePath = file, FileName = Path.GetFileName(file) ?? file };
        try
        {
            var doc = XDocument.Load(file, LoadOptions.PreserveWhitespace);
            // One scale from the root element is applied to every path, so a nested svg element
            // with its own viewBox gets no separate scaling.
            var rootScale = ComputeSvgScale659(doc.Root);
            var paths = new List<ExternalSvgPath659>();
            if (doc.Root is not null)
            {
                // Matching is by local name, so path elements are found whatever their XML
                // namespace or letter case.
                foreach (var el in doc.Root.Descendants().Where(e => e.Name.LocalName.Equals("path", StringComparison.OrdinalIgnoreCase)))
                {
                    var p = TryParseExternalPath659(el, rootScale);
                    if (p is not null) paths.Add(p);
                }
            }
            analysis.PathCount = paths.Count;
            if (paths.Count == 0)
            {
                analysis.Problem = "nessun path SVG rilevato";
                return analysis;
            }
            var env = Rect.Empty;
            // The envelope is the union of all path bounds, including paths that later match no
            // expected piece.
            foreach (var p in paths) env = env.IsEmpty ? p.BoundsMm : Rect.Union(env, p.BoundsMm);
            analysis.EnvelopeWidthMm = env.IsEmpty ? 0 : env.Width;
            analysis.EnvelopeHeightMm = env.IsEmpty ? 0 : env.Height;
            var expectedIds = new HashSet<string>(expected.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);
            // A path's id counts only if it names an expected piece. Ids that name no expected
            // piece are dropped here and end up in UnknownPathCount.
            var explicitIds = paths.Select(p => p.PieceId).Where(id => !string.IsNullOrWhiteSpace(id) && expectedIds.Contains(id!)).Select(id => id!).ToList();
            // If even one path carries a known id, id mode is used for the whole file, and paths
            // without a known id are never matched by geometry.
            if (explicitIds.Count > 0)
            {
                analysis.MatchMode = "id";
                // Counts paths per id case-insensitively: the keys become the matched ids, and any
                // key with a count above one is a duplicate.
                var grouped = explicitIds.GroupBy(id => id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                analysis.MatchedIds = grouped.Keys.OrderBy(NaturalPieceKey659).ToList();
                analysis.MissingIds = expectedIds.Except(grouped.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(NaturalPieceKey659).ToList();
                analysis.DuplicateIds = grouped.Where(kv => kv.Value > 1).Select(kv => kv.Key).OrderBy(NaturalPieceKey659).ToList();
                analysis.UnknownPathCount = paths.Count - explicitIds.Count;
            }
            else
            {
                analysis.MatchMode = "geometry";
                MatchExternalPathsByGeometry659(paths, expected, analysis);
            }
            // The height check allows 1 mm of slack: with a 1600 mm strip, an envelope of 1600.8
            // mm passes and one of 1601.2 mm fails. Envelope width is not checked.
            analysis.ValidForImport = analysis.MatchedCount == expected.Count && analysis.MissingCount == 0 && analysis.DuplicateCount == 0 && analysis.EnvelopeHeightMm <= stripHeightMm + 1d;
            analysis.Problem = analysis.ValidForImport ? "-" : $"mancanti={analysis.MissingCount},duplicati={analysis.DuplicateCount},unknown={analysis.UnknownPathCount},altezza={analysis.EnvelopeHeightMm:0.###}/{stripHeightMm:0.###}";
            return analysis;
        }
        catch (Exception ex)
        {
            // Any load or parse failure is reported through Problem instead of being thrown, so
            // one bad file does not stop the analysis of the others.
            analysis.Problem = SanitizeDiagnosticText658(ex.GetType().Name + ": " + ex.Message);
            return analysis;
        }
    }

    private static ExternalSvgPath659? TryParseExternalPath659(XElement element, SvgScale659 scale)
    {
        var d = (string?)element.Attribute("d");
        if (string.IsNullOrWhiteSpace(d)) return null;
        var raw = ParseSvgPathPoints659(d!);
        // Fewer than three points cannot enclose an area, so such paths are left out completely
        // and do not count toward PathCount.
        if (raw.Count < 3) return null;
        var tr = BuildInheritedTransform659(element);
        var pts = new List<Point>(raw.Count);
        foreach (var p in raw)
        {
            var t = tr.Transform(p);
            // The inherited transform is applied first, in user units. Then the viewBox origin is
            // subtracted and the result is scaled to millimetres.
            pts.Add(new Point((t.X - scale.ViewBoxX) * scale.ScaleX, (t.Y - scale.ViewBoxY) * scale.ScaleY));
        }
        var b = BoundsOfPoints658(pts);
        if (b.IsEmpty) return null;
        var pieceId = (string?)element.Attribute("data-piece-id");
        // data-piece-id takes priority; the plain id attribute is used only when it is missing or
        // blank.
        if (string.IsNullOrWhiteSpace(pieceId)) pieceId = (string?)element.Attribute("id");
        return new ExternalSvgPath659 { PieceId = string.IsNullOrWhiteSpace(pieceId) ? null : pieceId!.Trim(), BoundsMm = b, PointsMm = pts, AreaMm2 = Math.Abs(PolygonArea659(pts)), PointCount = pts.Count };
    }

    private static List<Point> ParseSvgPathPoints659(string d)
    {
        // Each token is either a number, including signs, leading-dot decimals and exponents, or a
        // single command letter. The number form is tried first, so the e in 1e3 stays part of the
        // number.
        var tokens = Regex.Matches(d, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?|[A-Za-z]");
        var pts = new List<Point>();
        // Starts as absolute lineto, so numbers that come before any command letter are read as L
        // coordinates.
        var cmd = 'L';
        double cx = 0, cy = 0, sx = 0, sy = 0;
        var args = new List<double>();
        foreach (Match m in tokens)
        {
            var tok = m.Value;
            if (tok.Length == 1 && char.IsLetter(tok[0]))
            {
                cmd = tok[0];
                args.Clear();
                // Closepath moves the current point back to the subpath start without adding a
                // point. A following relative command therefore starts from there.
                if (cmd == 'Z' || cmd == 'z') { cx = sx; cy = sy; }
                continue;
            }
            if (!double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !IsFinite658(v)) continue;
            var upper = char.ToUpperInvariant(cmd);
            // Argument counts per command. When an argument group is complete, only its endpoint
            // is kept, so curves and arcs become straight chords between their endpoints.
            var need = upper switch { 'M' or 'L' or 'T' => 2, 'H' or 'V' => 1, 'C' => 6, 'S' or 'Q' => 4, 'A' => 7, _ => 0 };
            // Numbers after an unsupported letter are skipped until the next known command.
            if (need == 0) continue;
            args.Add(v);
            if (args.Count < need) continue;
            var rel = char.IsLower(cmd);
            if (upper == 'H') cx = rel ? cx + args[0] : args[0];
            else if (upper == 'V') cy = rel ? cy + args[0] : args[0];
            else
            {
                // The endpoint is always the last two arguments of the group, which holds for M,
                // L, T, C, S, Q and A. Relative forms add the current point. Example: at (10,20),
                // "l5 0" gives (15,20).
                var nx = args[need - 2] + (rel ? cx : 0d);
                var ny = args[need - 1] + (rel ? cy : 0d);
                cx = nx;
                cy = ny;
            }
            pts.Add(new Point(cx, cy));
            // After a moveto, further coordinate pairs are implicit linetos, as SVG defines.
            // Example: "M10 20 5 5" gives (10,20) and then the absolute point (5,5).
            if (upper == 'M') { sx = cx; sy = cy; cmd = rel ? 'l' : 'L'; }
            args.Clear();
        }
        return pts;
    }

    private static SvgMatrix659 BuildInheritedTransform659(XElement element)
    {
        var stack = new Stack<XElement>();
        // Pushes the element and all of its ancestors, so popping yields the root first and the
        // element itself last.
        for (var e = element; e is not null; e = e.Parent) stack.Push(e);
        var m = SvgMatrix659.Identity;
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            var t = (string?)e.Attribute("transform");
            // Transforms are composed from the outermost ancestor inward, with the path's own
            // transform multiplied in last.
            if (!string.IsNullOrWhiteSpace(t)) m = m.Multiply(ParseSvgTransformList659(t!));
        }
        return m;
    }

    private static SvgMatrix659 ParseSvgTransformList659(string transform)
    {
        var result = SvgMatrix659.Identity;
        // Only translate, rotate and matrix are recognised. Any other function in the list, such
        // as scale or skewX, contributes nothing.
        var regex = new Regex(@"(translate|rotate|matrix)\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
        foreach (Match m in regex.Matches(transform))
        {
            var name = m.Groups[1].Value.ToLowerInvariant();
            var args = Regex.Matches(m.Groups[2].Value, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")
                .Cast<Match>()
                .Select(x => double.TryParse(x.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d)
                .ToList();
            var one = SvgMatrix659.Identity;
            if (name == "translate")
            {
                var x = args.Count > 0 ? args[0] : 0d;
                var y = args.Count > 1 ? args[1] : 0d;
                one = SvgMatrix659.Translate(x, y);
            }
            else if (name == "rotate")
            {
                var a = args.Count > 0 ? args[0] : 0d;
                if (args.Count >= 3)
                {
                    // rotate(a, cx, cy) is built as translate(cx,cy), then rotate(a), then
                    // translate(-cx,-cy), which turns the shape around the given centre.
                    var pre = SvgMatrix659.Translate(args[1], args[2]);
                    var rot = SvgMatrix659.Rotate(a);
                    var post = SvgMatrix659.Translate(-args[1], -args[2]);
                    one = pre.Multiply(rot).Multiply(post);
                }
                else one = SvgMatrix659.Rotate(a);
            }
            else if (name == "matrix" && args.Count >= 6)
            {
                one = new SvgMatrix659(args[0], args[1], args[2], args[3], args[4], args[5]);
            }
            result = result.Multiply(one);
        }
        return result;
    }

    private static SvgScale659 ComputeSvgScale659(XElement? root)
    {
        if (root is null) return SvgScale659.Identity;
        double width = ParseSvgLengthMm659((string?)root.Attribute("width")), height = ParseSvgLengthMm659((string?)root.Attribute("height"));
        var viewBox = (string?)root.Attribute("viewBox");
        if (string.IsNullOrWhiteSpace(viewBox)) return SvgScale659.Identity;
        // The viewBox holds min-x, min-y, width and height. Numbers that fail to parse become 0.
        var nums = Regex.Matches(viewBox!, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?").Cast<Match>().Select(m => double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0d).ToList();
        if (nums.Count < 4 || nums[2] <= 0 || nums[3] <= 0) return SvgScale659.Identity;
        // Example: width="100mm" with viewBox "0 0 400 200" and no height gives scaleX = 0.25.
        // Height falls back to scaleX, so the user point (400,200) becomes (100,50) mm. A missing
        // width keeps user units as millimetres.
        var scaleX = width > 0 ? width / nums[2] : 1d;
        var scaleY = height > 0 ? height / nums[3] : scaleX;
        return new SvgScale659 { ViewBoxX = nums[0], ViewBoxY = nums[1], ScaleX = scaleX, ScaleY = scaleY };
    }

    private static double ParseSvgLengthMm659(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var t = text!.Trim();
        // Only the first number in the text is used; the unit is taken from how the text ends.
        var m = Regex.Match(t, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");
        if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return 0;
        // Example: "2in" gives 50.8 and "96px" gives 25.4 at 96 px per inch. Any other suffix, or
        // none, returns the number unchanged.
        if (t.EndsWith("in", StringComparison.OrdinalIgnoreCase)) return value * 25.4;
        if (t.EndsWith("cm", StringComparison.OrdinalIgnoreCase)) return value * 10.0;
        if (t.EndsWith("px", StringComparison.OrdinalIgnoreCase)) return value * 25.4 / 96.0;
        return value;
    }

    private static void MatchExternalPathsByGeometry659(IReadOnlyList<ExternalSvgPath659> paths, IReadOnlyList<ExternalExpectedPiece659> expected, ExternalSolverFileAnalysis659 analysis)
    {
        var remaining = expected.ToList();
        var matched = new List<string>();
        var unknown = 0;
        // Paths are taken largest area first, and each expected piece can be used only once. Large
        // pieces therefore claim their best candidates before small paths can take them.
        foreach (var path in paths.OrderByDescending(p => p.AreaMm2))
        {
            ExternalExpectedPiece659? best = null;
            var bestScore = double.PositiveInfinity;
            foreach (var exp in remaining)
            {
                var score = GeometryMatchScore660B(path, exp, true);
                if (score < bestScore) { bestScore = score; best = exp; }
            }
            // A path matches only if its best score is at or below 0.245. Otherwise it counts as
            // unknown, and that expected piece stays available for smaller paths.
            if (best is not null && bestScore <= 0.245)
            {
                remaining.Remove(best);
                matched.Add(best.Id);
            }
            else unknown++;
        }
        analysis.MatchedIds = matched.OrderBy(NaturalPieceKey659).ToList();
        analysis.MissingIds = remaining.Select(e => e.Id).OrderBy(NaturalPieceKey659).ToList();
        // Geometric matching removes each piece once it is used, so this mode never reports
        // duplicates.
        analysis.DuplicateIds = new List<string>();
        analysis.UnknownPathCount = unknown;
        analysis.GeometryToleranceNote = "bbox+area+rapporto matching tolleranza robusta 24,5% (PATCH660B); id assenti nell'SVG esterno";
    }

    /// <summary>
    /// Takes the better of the score as given and the score with the expected width and height
    /// swapped, so a piece placed at 90 degrees still scores well.
    /// </summary>
    private static double GeometryMatchScore659(ExternalSvgPath659 path, ExternalExpectedPiece659 expected, bool allowSwap)
    {
        var direct = GeometryMatchScoreNoSwap659(path.BoundsMm.Width, path.BoundsMm.Height, path.AreaMm2, expected.WidthMm, expected.HeightMm, expected.AreaMm2);
        if (!allowSwap) return direct;
        var swapped = GeometryMatchScoreNoSwap659(path.BoundsMm.Width, path.BoundsMm.Height, path.AreaMm2, expected.HeightMm, expected.WidthMm, expected.AreaMm2);
        return Math.Min(direct, swapped);
    }

    private static double GeometryMatchScoreNoSwap659(double w, double h, double area, double ew, double eh, double earea)
    {
        // Each difference is relative to the larger of the two values, with a floor of 1 so that
        // tiny values cannot blow up the ratio.
        var dw = Math.Abs(w - ew) / Math.Max(1d, Math.Max(w, ew));
        var dh = Math.Abs(h - eh) / Math.Max(1d, Math.Max(h, eh));
        var da = Math.Abs(area - earea) / Math.Max(1d, Math.Max(area, earea));
        // Area counts at 0.35 weight. Example: a 100x50 path of area 4000 against an expected
        // 100x55 piece of area 4400 gives 0 + 5/55 + 0.35*400/4400, about 0.123.
        return dw + dh + da * .35;
    }

    private static double PolygonArea659(IReadOnlyList<Point> pts)
    {
        // Uses the shoelace sum, and the sign follows the winding order, which is why callers take
        // the absolute value. Example: the square (0,0),(10,0),(10,10),(0,10) gives 200 * 0.5 =
        // 100.
        if (pts is null || pts.Count < 3) return 0;
        double a = 0;
        for (var i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            // The modulo joins the last point back to the first, so the polygon does not need to
            // be closed explicitly.
            var q = pts[(i + 1) % pts.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a * .5;
    }

    private static string BuildExternalSolverReport659(IReadOnlyList<ExternalSolverFileAnalysis659> analyses, int expectedCount, IReadOnlyList<double> rotations, double declaredMattressWidthMm, double stripHeightMm)
    {
        var sb = new StringBuilder(8192);
        sb.AppendLine("PATCH 659 - External Solver Result Analyzer");
        sb.AppendLine("Diagnostico: non importa risultati, non modifica documenti e non tocca ISO/GBR/PLT.");
        sb.AppendLine($"Expected pieces: {expectedCount}");
        sb.AppendLine($"Strip: initialLengthHint={declaredMattressWidthMm:0.###} mm, fixedHeight={stripHeightMm:0.###} mm");
        sb.AppendLine($"Allowed rotations: {FormatRotationList658(rotations)}");
        sb.AppendLine();
        foreach (var a in analyses)
        {
            sb.AppendLine(a.FileName);
            sb.AppendLine($"  file: {a.FilePath}");
            sb.AppendLine($"  paths: {a.PathCount}");
            sb.AppendLine($"  match-mode: {a.MatchMode}");
            sb.AppendLine($"  matched: {a.MatchedCount}/{expectedCount}");
            // Id lists are cut to their first 40 entries, but the counts before them are complete.
            sb.AppendLine($"  missing: {a.MissingCount}" + (a.MissingIds.Count > 0 ? " => " + string.Join(",", a.MissingIds.Take(40)) : string.Empty));
            sb.AppendLine($"  duplicated: {a.DuplicateCount}" + (a.DuplicateIds.Count > 0 ? " => " + string.Join(",", a.DuplicateIds.Take(40)) : string.Empty));
            sb.AppendLine($"  unknown-paths: {a.UnknownPathCount}");
            sb.AppendLine($"  envelope: {a.EnvelopeWidthMm:0.###} x {a.EnvelopeHeightMm:0.###} mm");
            sb.AppendLine($"  valid-for-import: {(a.ValidForImport ? "yes" : "no")}");
            if (!string.IsNullOrWhiteSpace(a.GeometryToleranceNote)) sb.AppendLine($"  note: {a.GeometryToleranceNote}");
            sb.AppendLine($"  problem: {a.Problem}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static string NaturalPieceKey659(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;
        // The trailing digits are zero-padded to eight places, so "P7" becomes "P00000007" and
        // sorts before "P12" (which becomes "P00000012"). An id without trailing digits is used as
        // it is.
        var m = Regex.Match(id, @"^(.*?)(\d+)$");
        if (!m.Success) return id;
        return m.Groups[1].Value + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture).ToString("D8", CultureInfo.InvariantCulture);
    }

}
