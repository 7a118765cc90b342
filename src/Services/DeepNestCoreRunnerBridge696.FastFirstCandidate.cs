/*
 * Builds a quick first nesting layout from an input SVG and reports on it. Each outline-path start
 * tag becomes a piece with a bounding box, the pieces are sorted tallest first, and they are
 * stacked top to bottom in columns that fit a strip height. The layout is written as a preview
 * SVG: each piece sits in a translated group holding a black polygon built from its
 * highest-scoring subpath plus its original stroked path. The same SVG goes to a fast-first file
 * and a current file, and a status JSON goes to a shared file and a fast-first file.
 * BuildDeepNestFastFirstSummary894 later reads the fast-first SVG and status copies back into a
 * one-line summary; the early-seed summary reads the shared status file this writer overwrites.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PriveVia.Services
{
    internal static partial class DeepNestCoreRunnerBridge696
    {
        /// <summary>
        /// Returns true only after both SVG files and both status files are written. Bad input, an
        /// empty parse or any exception returns false, so files written before a failure can stay
        /// on disk.
        /// </summary>
        private static bool TryWriteFastFirstRealCandidate894(string benchmarkFolder, string inputSvg, double remainingBudgetSeconds, string runId1043)
        {
            try
            {
                // The input must be an existing file; the benchmark folder name only has to be
                // non-blank, because it is created further down.
                if (string.IsNullOrWhiteSpace(benchmarkFolder) ||
                    string.IsNullOrWhiteSpace(inputSvg) ||
                    !File.Exists(inputSvg))
                {
                    return false;
                }

                string originalSvg = File.ReadAllText(inputSvg, Encoding.UTF8);
                // A case-insensitive "<svg" anywhere in the text is all that is checked here;
                // parsing below is regex based, not XML based.
                if (string.IsNullOrWhiteSpace(originalSvg) ||
                    originalSvg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return false;
                }

                // Pieces come only from path start tags with a piece-contour role or no role. An
                // empty list means nothing could be placed, so no preview is written.
                var pieces = ParseFastFirstPieces894(originalSvg);
                if (pieces.Count == 0)
                {
                    return false;
                }

                // The strip height falls back in steps: the root data-strip-height-mm attribute,
                // then the viewBox or height value, then 1000. If nothing is readable, Math.Max
                // turns the 0 into exactly 1.0, which the next line replaces with 1000. Example:
                // no attribute and viewBox "0 0 500 300" gives 300.
                double stripHeight = TryReadSvgAttributeNumber894(originalSvg, "data-strip-height-mm");
                if (stripHeight <= 1.0) stripHeight = Math.Max(1.0, TryReadSvgHeight891(originalSvg));
                if (stripHeight <= 1.0) stripHeight = 1000.0;

                // The gap defaults to 2 mm. The environment value may use a comma decimal ("1,5"
                // becomes 1.5). It is clamped to 0..25, so 40 becomes 25, while negative or
                // unparsable text keeps 2.
                double gapMm = 2.0;
                try
                {
                    double rawGap;
                    string rawGapText = (Environment.GetEnvironmentVariable("MELTELOR_DEEPNEST_FASTFIRST_GAP_MM") ?? string.Empty).Replace(',', '.');
                    if (double.TryParse(rawGapText, NumberStyles.Float, CultureInfo.InvariantCulture, out rawGap) && rawGap >= 0)
                    {
                        gapMm = Math.Max(0.0, Math.Min(25.0, rawGap));
                    }
                }
                catch { }

                // Order: taller Height first, then larger Width*Height, then lower Index. The
                // Index step makes equal pieces keep a repeatable order.
                pieces.Sort(delegate(FastFirstSvgPiece894 a, FastFirstSvgPiece894 b)
                {
                    int byHeight = b.Height.CompareTo(a.Height);
                    if (byHeight != 0) return byHeight;
                    int byArea = (b.Width * b.Height).CompareTo(a.Width * a.Height);
                    if (byArea == 0) return a.Index.CompareTo(b.Index);
                    return byArea;
                });

                // Layout state: cursorX is the left edge of the current column, cursorY the next
                // free top in it, and rowWidth the widest piece in that column so far. totalWidth
                // and maxHeight track the used extent.
                double cursorX = 0.0;
                double cursorY = 0.0;
                double rowWidth = 0.0;
                double totalWidth = 0.0;
                double maxHeight = 0.0;
                int placed = 0;
                StringBuilder sb = new StringBuilder(Math.Max(32768, originalSvg.Length));

                foreach (FastFirstSvgPiece894 p in pieces)
                {
                    double pieceW = Math.Max(0.001, p.Width);
                    double pieceH = Math.Max(0.001, p.Height);

                    // A new column starts only when the column already holds a piece and this one
                    // would cross the strip bottom. The first piece of a column is always placed,
                    // even if it is taller than the strip. Example: strip 100, gap 2, heights 60
                    // then 50: the second piece would reach 62+50=112, so it moves to x=width1+2,
                    // y=0.
                    if (cursorY > 0.0 && cursorY + pieceH > stripHeight)
                    {
                        cursorX += rowWidth + gapMm;
                        cursorY = 0.0;
                        rowWidth = 0.0;
                    }

                    // The translate moves the piece's bounding-box minimum corner onto the cursor,
                    // whatever coordinates the source path uses.
                    double dx = cursorX - p.MinX;
                    double dy = cursorY - p.MinY;

                    // Piece id and index go on the group as well as on the children, and every
                    // attribute value passes through XmlEscape894 so quotes or ampersands in ids
                    // cannot break the markup.
                    sb.Append("  <g data-role=\"piece\" data-piece-id=\"")
                      .Append(XmlEscape894(p.PieceId))
                      .Append("\" data-index=\"")
                      .Append(p.Index.ToString(CultureInfo.InvariantCulture))
                      .Append("\" transform=\"translate(")
                      .Append(XmlNumber894(dx))
                      .Append(' ')
                      .Append(XmlNumber894(dy))
                      .Append(")\">\n");

                    // The fill polygon is written before the path, so in SVG paint order the black
                    // stroke is drawn over it. It is skipped when no subpath yields at least three
                    // distinct points.
                    string previewFillPoints = TryBuildOuterContourPolygonPoints898(p.PathData);
                    if (!string.IsNullOrWhiteSpace(previewFillPoints))
                    {
                        sb.Append("    <polygon data-role=\"fastfirst-outer-fill\" data-preview-only=\"true\" data-piece-id-visual=\"")
                          .Append(XmlEscape894(p.PieceId))
                          .Append("\" data-index=\"")
                          .Append(p.Index.ToString(CultureInfo.InvariantCulture))
                          .Append("\" points=\"")
                          .Append(XmlEscape894(previewFillPoints))
                          .Append("\" fill=\"").Append("#000000").Append("\" fill-opacity=\"1\" stroke=\"none\" data-preview-fill-patch=\"898\"/>\n");
                    }

                    // The path keeps its source d text unchanged and takes its position only from
                    // the enclosing group's translate. Its id is SafeId, the source id when one
                    // exists.
                    sb.Append("    <path id=\"")
                      .Append(XmlEscape894(p.SafeId))
                      .Append("\" data-role=\"piece-contour\" data-piece-id=\"")
                      .Append(XmlEscape894(p.PieceId))
                      .Append("\" data-index=\"")
                      .Append(p.Index.ToString(CultureInfo.InvariantCulture))
                      .Append("\" d=\"")
                      .Append(XmlEscape894(p.PathData))
                      .Append("\" fill=\"none\" fill-opacity=\"0\" stroke=\"#000000\" stroke-opacity=\"1\" stroke-width=\"0.85\" data-preview-fill-patch=\"898\"/>\n");
                    sb.Append("  </g>\n");

                    placed++;
                    // Extents use the sizes clamped to 0.001, matching the placement test above.
                    totalWidth = Math.Max(totalWidth, cursorX + pieceW);
                    maxHeight = Math.Max(maxHeight, cursorY + pieceH);
                    // The gap is added after each piece, so a column's cursorY always ends one gap
                    // past its lowest piece.
                    cursorY += pieceH + gapMm;
                    rowWidth = Math.Max(rowWidth, pieceW);
                }

                if (placed != pieces.Count) return false;

                // The document width is the rightmost used edge, at least 1. The height covers
                // both the strip and any column taller than it. The dashed boundary rectangle,
                // however, uses stripHeight, so an oversize piece shows past it.
                double w = Math.Max(1.0, totalWidth);
                double h = Math.Max(1.0, Math.Max(stripHeight, maxHeight));
                string fastFirstPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_FASTFIRST.svg");
                string currentPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_CURRENT.svg");
                string bestPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_BEST.svg");
                string statusPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_STATUS.json");
                string statusPatchPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_FASTFIRST_STATUS_PATCH894.json");

                // Directory creation happens only here, so the benchmark folder may be missing
                // when the method is called.
                Directory.CreateDirectory(benchmarkFolder);
                // Width and height are given in mm, and the viewBox uses the same numbers, so one
                // user unit is one millimetre.
                string svgOut =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"" + XmlNumber894(w) + "mm\" height=\"" + XmlNumber894(h) + "mm\" viewBox=\"0 0 " + XmlNumber894(w) + " " + XmlNumber894(h) + "\" data-format=\"PriveVia.DeepNestFastFirst.v1\" data-patch=\"894\" data-preview-fill-patch=\"898\" data-role=\"fastfirst-real-candidate\" data-importable-candidate=\"post-document-gate-required\" data-strip-height-mm=\"" + XmlNumber894(stripHeight) + "\">\n" +
                    "  <metadata>PATCH 894 Fast First Real Candidate; PATCH 895 filled preview rendering; PATCH 896 high-contrast dark preview; PATCH 898 outer-contour fill only: rough bbox-column layout, id-preserving, importable only through MelteLor post-document validation.</metadata>\n" +
                    "  <rect x=\"0\" y=\"0\" width=\"" + XmlNumber894(w) + "\" height=\"" + XmlNumber894(stripHeight) + "\" fill=\"none\" stroke=\"#777\" stroke-width=\"0.6\" stroke-dasharray=\"12 8\" data-role=\"strip-boundary\"/>\n" +
                    sb.ToString() +
                    "</svg>\n";

                // Each SVG is fully written to a temporary file first, then the target is deleted
                // and the temp file moved into place. File.Move throws if the target exists, which
                // is why the delete comes first. Stale temp files from an earlier failed run are
                // removed before writing.
                string tmpFast = fastFirstPath + ".patch894.tmp";
                string tmpCurrent = currentPath + ".patch894.tmp";
                TryDeleteFile884(tmpFast);
                TryDeleteFile884(tmpCurrent);
                File.WriteAllText(tmpFast, svgOut, new UTF8Encoding(false));
                File.WriteAllText(tmpCurrent, svgOut, new UTF8Encoding(false));
                TryDeleteFile884(fastFirstPath);
                TryDeleteFile884(currentPath);
                File.Move(tmpFast, fastFirstPath);
                File.Move(tmpCurrent, currentPath);

                // Local time in round-trip "O" format keeps the UTC offset, which the summary
                // needs to compute an age.
                string now = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
                // The JSON is built by concatenation. Strings go through JsonQuote884; numbers use
                // invariant culture so decimals always use a dot. Both length fields hold the
                // layout width rounded to 0.1 mm, e.g. 812.34 gives 812.3.
                string statusJson =
                    "{\n" +
                    "  \"patch\": 894,\n" +
                    "  \"runId\": " + JsonQuote884(runId1043) + ",\n" +
                    "  \"previewFillPatch\": 898,\n" +
                    "  \"state\": \"fastfirst\",\n" +
                    "  \"purpose\": \"Fast first real candidate; ID-preserving SVG, usable only after normal import preview and post-document validation.\",\n" +
                    "  \"solutions\": 1,\n" +
                    "  \"currentSvg\": " + JsonQuote884(currentPath) + ",\n" +
                    "  \"currentReady\": true,\n" +
                    "  \"currentLabel\": \"FASTFIRST-894\",\n" +
                    "  \"currentLengthMm\": " + Math.Round(w, 1).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"currentPlacements\": " + placed.ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"bestSvg\": " + JsonQuote884(bestPath) + ",\n" +
                    "  \"bestReady\": false,\n" +
                    "  \"bestLengthMm\": 0,\n" +
                    "  \"fastFirstReady\": true,\n" +
                    "  \"fastFirstSvg\": " + JsonQuote884(fastFirstPath) + ",\n" +
                    "  \"fastFirstLengthMm\": " + Math.Round(w, 1).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"fastFirstPlacements\": " + placed.ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"stripHeightMm\": " + Math.Round(stripHeight, 3).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"gapMm\": " + Math.Round(gapMm, 3).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"importable\": true,\n" +
                    "  \"postDocumentGateRequired\": true,\n" +
                    "  \"source\": \"MelteLor-csharp-fast-first-real-candidate-894\",\n" +
                    "  \"updated\": " + JsonQuote884(now) + "\n" +
                    "}\n";
                // The same text goes to the shared status file and to the fast-first status file.
                // BuildDeepNestFastFirstSummary894 reads only the second one.
                File.WriteAllText(statusPath, statusJson, new UTF8Encoding(false));
                File.WriteAllText(statusPatchPath, statusJson, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans opening path tags in document order and returns one piece for each tag that has an
        /// id, non-empty d data and a bounding box with positive width and height.
        /// </summary>
        private static System.Collections.Generic.List<FastFirstSvgPiece894> ParseFastFirstPieces894(string svg)
        {
            var result = new System.Collections.Generic.List<FastFirstSvgPiece894>();
            if (string.IsNullOrWhiteSpace(svg)) return result;

            int fallback = 1;
            // The pattern ends at the first '>', so a tag is taken only up to that character.
            foreach (Match m in Regex.Matches(svg, "<path\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string tag = m.Value;
                string role = ReadSvgAttribute894(tag, "data-role");
                string pieceId = ReadSvgAttribute894(tag, "data-piece-id");
                // A missing role is accepted; any other role, such as the fill polygons this
                // writer emits, is skipped. That makes re-reading a written preview pick up only
                // the contour paths.
                if (!string.IsNullOrWhiteSpace(role) && !role.Equals("piece-contour", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(pieceId)) pieceId = ReadSvgAttribute894(tag, "id");
                string d = ReadSvgAttribute894(tag, "d");
                double minX, minY, maxX, maxY;
                if (string.IsNullOrWhiteSpace(pieceId) || string.IsNullOrWhiteSpace(d) || !TryBoundsFromPathData894(d, out minX, out minY, out maxX, out maxY)) continue;
                // Paths whose points all share one x or one y (a straight line) have no area and
                // are dropped.
                if (!(maxX > minX) || !(maxY > minY)) continue;
                int index;
                // A positive data-index is kept as is; otherwise the running counter is used. The
                // counter advances once per accepted piece either way, so indexes can repeat.
                // Example: first piece data-index=5, second has none: the second gets 2.
                index = int.TryParse(ReadSvgAttribute894(tag, "data-index"), NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index > 0 ? index : fallback;
                fallback++;
                // SafeId prefers the raw id attribute, trimmed. Only when that is blank is one
                // derived from the piece id with ToSvgSafeId894.
                result.Add(new FastFirstSvgPiece894
                {
                    PieceId = pieceId.Trim(),
                    SafeId = string.IsNullOrWhiteSpace(ReadSvgAttribute894(tag, "id")) ? ToSvgSafeId894(pieceId.Trim(), index) : ReadSvgAttribute894(tag, "id").Trim(),
                    PathData = d,
                    Index = index,
                    MinX = minX,
                    MinY = minY,
                    MaxX = maxX,
                    MaxY = maxY
                });
            }
            return result;
        }

        /// <summary>
        /// Finds the first name="value" or name='value' in the tag, case-insensitively, and returns
        /// its decoded value, or empty. Unquoted values are not matched. The lookbehind stops "id"
        /// from matching inside "data-piece-id" or "xml:id", because a letter, ':', '.' or '-' may
        /// not come before the name.
        /// </summary>
        private static string ReadSvgAttribute894(string tag, string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(name)) return string.Empty;
                Match m = Regex.Match(tag, "(?<![\\w:.-])" + Regex.Escape(name) + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)')", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) return string.Empty;
                return m.Groups[2].Success ? DecodeXmlAttribute894(m.Groups[2].Value) : DecodeXmlAttribute894(m.Groups[3].Value);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Reverses only the five named entities; numeric references such as &amp;#38; pass through
        /// unchanged. &amp;amp; is decoded last so "&amp;amp;lt;" becomes "&amp;lt;" rather than
        /// "&lt;".
        /// </summary>
        private static string DecodeXmlAttribute894(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("&quot;", "\"")
                        .Replace("&apos;", "'")
                        .Replace("&lt;", "<")
                        .Replace("&gt;", ">")
                        .Replace("&amp;", "&");
        }

        /// <summary>
        /// Command letters are not interpreted: every two consecutive numbers are taken as one
        /// absolute x,y pair, and an odd last number is ignored. Example: "M10 20 L30 5 Z" gives
        /// points (10,20) and (30,5), so min (10,5) and max (30,20).
        /// </summary>
        private static bool TryBoundsFromPathData894(string d, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.PositiveInfinity;
            minY = double.PositiveInfinity;
            maxX = double.NegativeInfinity;
            maxY = double.NegativeInfinity;
            try
            {
                // The number pattern accepts signs, leading-dot decimals and exponents, and splits
                // "1.5.5" into "1.5" and ".5". Numbers written without separators are still found.
                MatchCollection nums = Regex.Matches(d ?? string.Empty, "[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?");
                bool any = false;
                for (int i = 0; i + 1 < nums.Count; i += 2)
                {
                    double x, y;
                    if (!double.TryParse(nums[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                    if (!double.TryParse(nums[i + 1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                    if (!double.IsFinite(x) || !double.IsFinite(y)) continue;
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                    any = true;
                }
                // False when no finite pair was found; the out values then stay at the infinities
                // set above.
                return any && double.IsFinite(minX) && double.IsFinite(minY) && double.IsFinite(maxX) && double.IsFinite(maxY);
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the "x,y x,y" points text for the fill polygon. The path is split into chunks
        /// that each start at an M or m, each chunk is read as point pairs, and chunks with at
        /// least three points compete on ScoreOuterSubpath898. Text before the first M is ignored;
        /// if there is no M at all, the whole string is treated as one chunk.
        /// </summary>
        private static string TryBuildOuterContourPolygonPoints898(string pathData)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pathData)) return string.Empty;

                var subpaths = new System.Collections.Generic.List<System.Collections.Generic.List<FastFirstPoint898>>();
                foreach (Match m in Regex.Matches(pathData, @"[Mm][^Mm]*", RegexOptions.Singleline | RegexOptions.CultureInvariant))
                {
                    System.Collections.Generic.List<FastFirstPoint898> pts = ExtractPointPairsFromPathChunk898(m.Value);
                    if (pts.Count >= 3) subpaths.Add(pts);
                }
                if (subpaths.Count == 0)
                {
                    System.Collections.Generic.List<FastFirstPoint898> pts = ExtractPointPairsFromPathChunk898(pathData);
                    if (pts.Count >= 3) subpaths.Add(pts);
                }
                if (subpaths.Count == 0) return string.Empty;

                // Only a strictly higher score replaces the current best, so on ties the earliest
                // subpath wins.
                System.Collections.Generic.List<FastFirstPoint898> best = subpaths[0];
                double bestScore = ScoreOuterSubpath898(best);
                for (int i = 1; i < subpaths.Count; i++)
                {
                    double score = ScoreOuterSubpath898(subpaths[i]);
                    if (score > bestScore)
                    {
                        best = subpaths[i];
                        bestScore = score;
                    }
                }

                // Consecutive points within 0.001 on both axes collapse to one, which removes
                // repeated vertices that would add zero-length edges.
                var cleaned = new System.Collections.Generic.List<FastFirstPoint898>(best.Count);
                foreach (FastFirstPoint898 p in best)
                {
                    if (cleaned.Count > 0)
                    {
                        if (Math.Abs(cleaned[cleaned.Count - 1].X - p.X) <= 0.001 &&
                            Math.Abs(cleaned[cleaned.Count - 1].Y - p.Y) <= 0.001) continue;
                    }
                    cleaned.Add(p);
                }
                // A last point equal to the first is dropped because a polygon closes itself.
                // After this, fewer than three points means no fill is drawn.
                if (cleaned.Count >= 2 &&
                    Math.Abs(cleaned[0].X - cleaned[cleaned.Count - 1].X) <= 0.001 &&
                    Math.Abs(cleaned[0].Y - cleaned[cleaned.Count - 1].Y) <= 0.001)
                {
                    cleaned.RemoveAt(cleaned.Count - 1);
                }
                if (cleaned.Count < 3) return string.Empty;

                var sb = new StringBuilder(cleaned.Count * 16);
                for (int i = 0; i < cleaned.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    sb.Append(XmlNumber894(cleaned[i].X)).Append(',').Append(XmlNumber894(cleaned[i].Y));
                }
                return sb.ToString();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Uses the same pairing rule as TryBoundsFromPathData894 but keeps every pair in order.
        /// Any failure returns the pairs gathered so far rather than throwing.
        /// </summary>
        private static System.Collections.Generic.List<FastFirstPoint898> ExtractPointPairsFromPathChunk898(string chunk)
        {
            var result = new System.Collections.Generic.List<FastFirstPoint898>();
            try
            {
                MatchCollection nums = Regex.Matches(chunk ?? string.Empty, "[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?");
                for (int i = 0; i + 1 < nums.Count; i += 2)
                {
                    double x, y;
                    if (!double.TryParse(nums[i].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out x)) continue;
                    if (!double.TryParse(nums[i + 1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) continue;
                    if (!double.IsFinite(x) || !double.IsFinite(y)) continue;
                    result.Add(new FastFirstPoint898(x, y));
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Score = max(|shoelace area|, 25% of the bounding-box area) + 1% of the bounding-box
        /// area. Example: a 10x10 square scores max(100,25)+1 = 101; points spanning the same box
        /// but enclosing area 5 score 25+1 = 26. The box terms let a subpath's extent count even
        /// when its raw pairs enclose little signed area.
        /// </summary>
        private static double ScoreOuterSubpath898(System.Collections.Generic.List<FastFirstPoint898> pts)
        {
            try
            {
                if (pts == null || pts.Count < 3) return 0.0;
                double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
                double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
                foreach (FastFirstPoint898 p in pts)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }
                double envelopeArea = Math.Max(0.0, maxX - minX) * Math.Max(0.0, maxY - minY);
                double poly = Math.Abs(PolygonArea898(pts));
                return Math.Max(poly, envelopeArea * 0.25) + envelopeArea * 0.01;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Shoelace formula; the modulo pairs the last point with the first. Example:
        /// (0,0),(4,0),(0,3) gives sum 12, area 6. The sign follows winding direction, so callers
        /// take the absolute value.
        /// </summary>
        private static double PolygonArea898(System.Collections.Generic.List<FastFirstPoint898> pts)
        {
            if (pts == null || pts.Count < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                FastFirstPoint898 a = pts[i];
                FastFirstPoint898 b = pts[(i + 1) % pts.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>
        /// Reads a number from the root svg start tag only, so the same attribute on inner elements
        /// is ignored. Characters other than digits, signs, dots, commas and e/E are stripped, so
        /// "1200mm" parses as 1200. Unparsable text gives 0.
        /// </summary>
        private static double TryReadSvgAttributeNumber894(string svg, string attribute)
        {
            try
            {
                Match svgTag = Regex.Match(svg ?? string.Empty, "<svg\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!svgTag.Success) return 0.0;
                string raw = ReadSvgAttribute894(svgTag.Value, attribute) ?? string.Empty;
                raw = Regex.Replace(raw, "[^0-9+.,eE-]", string.Empty).Replace(',', '.');
                double value;
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Prefers the fourth viewBox value (its height), which must be positive. Only the first
        /// double-quoted viewBox in the text is examined, with space or comma separators.
        /// </summary>
        private static double TryReadSvgHeight891(string svg)
        {
            try
            {
                Match mv = Regex.Match(svg ?? string.Empty, "\\bviewBox\\s*=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                if (mv.Success)
                {
                    string[] vparts = Regex.Split(mv.Groups[1].Value.Trim(), "[ ,]+");
                    double vh;
                    if (vparts.Length >= 4 && double.TryParse(vparts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out vh) && vh > 0) return vh;
                }
                // The fallback takes the first double-quoted height attribute anywhere in the
                // text, reading only its leading numeric characters: "300mm" gives 300. Zero or no
                // match returns 0.
                Match mh = Regex.Match(svg ?? string.Empty, "\\bheight\\s*=\\s*\"([0-9.+-]+)", RegexOptions.IgnoreCase);
                double h;
                if (mh.Success && double.TryParse(mh.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out h) && h > 0) return h;
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Summarises the fast-first preview from its SVG file and its own status copy. ready needs
        /// a non-empty SVG; persistent needs a non-empty status file. Length, placements, time and
        /// fill value are shown only when that status file exists. Any exception is reported as
        /// failed with the exception type name.
        /// </summary>
        private static string BuildDeepNestFastFirstSummary894(string benchmarkFolder)
        {
            try
            {
                string currentPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_FASTFIRST.svg");
                string statusPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_FASTFIRST_STATUS_PATCH894.json");
                bool ready = File.Exists(currentPath) && new FileInfo(currentPath).Length > 0;
                bool persistent = File.Exists(statusPath) && new FileInfo(statusPath).Length > 0;
                string currentLength = string.Empty, currentPlacements = string.Empty, updated = string.Empty, previewPatch = string.Empty;
                if (persistent)
                {
                    string json = File.ReadAllText(statusPath, Encoding.UTF8);
                    currentLength = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "fastFirstLengthMm"));
                    currentPlacements = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "fastFirstPlacements"));
                    updated = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "updated"));
                    previewPatch = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "previewFillPatch"));
                }
                string age = "-";
                DateTime parsed;
                // RoundtripKind keeps the stored offset, and both sides are converted to UTC, so
                // the age is right across time zones. Negative ages from clock differences are
                // clamped to 0.
                if (!string.IsNullOrWhiteSpace(updated) && DateTime.TryParse(updated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
                {
                    double sec = 0.0;
                    sec = Math.Round(Math.Max(0.0, (DateTime.Now.ToUniversalTime() - parsed.ToUniversalTime()).TotalSeconds), 1);
                    age = sec.ToString(CultureInfo.InvariantCulture);
                }
                // The fill-value field adds flags in steps: 895 means filled, 896 also dark, and
                // 898 also outer-only. The writer above stores 898, so all three read "si" for its
                // output.
                bool filled = string.Equals(previewPatch, "895", StringComparison.OrdinalIgnoreCase) || string.Equals(previewPatch, "896", StringComparison.OrdinalIgnoreCase) || string.Equals(previewPatch, "898", StringComparison.OrdinalIgnoreCase);
                bool dark = string.Equals(previewPatch, "896", StringComparison.OrdinalIgnoreCase) || string.Equals(previewPatch, "898", StringComparison.OrdinalIgnoreCase);
                bool outerOnly = string.Equals(previewPatch, "898", StringComparison.OrdinalIgnoreCase);
                return "PATCH 894 DEEPNEST FASTFIRST REAL CANDIDATE: ready=" + (ready ? "si" : "no") +
                       ", persistent=" + (persistent ? "si" : "no") +
                       ", fastfirst-ready=" + (ready ? "si" : "no") +
                       ", placements=" + Safe(currentPlacements) +
                       ", L=" + Safe(currentLength) + "mm" +
                       ", age-s=" + Safe(age) +
                       ", file=" + Safe(currentPath) +
                       ", PATCH 895 FASTFIRST PREVIEW FILL: filled=" + (filled ? "si" : "no") + ", mode=svg-fill+ui-css" +
                       ", PATCH 896 FASTFIRST PREVIEW CONTRAST: dark=" + (dark ? "si" : "no") + ", mode=black-fill+ui-css" +
                       ", PATCH 898 FASTFIRST OUTER FILL: outer-only=" + (outerOnly ? "si" : "no") + ", mode=polygon-outer-fill+path-stroke";
            }
            catch (Exception e) { return "PATCH 894 DEEPNEST FASTFIRST REAL CANDIDATE: status=failed:" + Safe(e.GetType().Name); }
        }

        /// <summary>
        /// &amp; is replaced first so the ampersands added by the later replacements are not
        /// escaped again. DecodeXmlAttribute894 reverses the same five entities.
        /// </summary>
        private static string XmlEscape894(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// NaN and infinities become 0. Values are rounded to three decimals and trailing zeros
        /// dropped with an invariant dot: 12.34567 gives "12.346" and 5.0 gives "5".
        /// </summary>
        private static string XmlNumber894(double value)
        {
            if (!double.IsFinite(value)) value = 0.0;
            return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Characters outside letters, digits, '_', '-', ':' and '.' become underscores. An empty
        /// result becomes N plus the index, and a result not starting with a letter or underscore
        /// gets an "N_" prefix. Example: "12 A" becomes "12_A", then "N_12_A".
        /// </summary>
        private static string ToSvgSafeId894(string raw, int fallbackIndex)
        {
            string safe = Regex.Replace(raw ?? string.Empty, "[^A-Za-z0-9_\\-:.]", "_");
            if (string.IsNullOrWhiteSpace(safe)) safe = "N" + Math.Max(1, fallbackIndex).ToString(CultureInfo.InvariantCulture);
            if (!char.IsLetter(safe[0]) && safe[0] != '_') safe = "N_" + safe;
            return safe;
        }

        /// <summary>
        /// The width counterpart of TryReadSvgHeight891: the third viewBox value first, then the
        /// leading digits of the first double-quoted width attribute, else 0.
        /// </summary>
        private static double TryReadSvgWidth891(string svg)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(svg)) return 0.0;
                Match mv = Regex.Match(svg, "\\bviewBox\\s*=\\s*\"([^\"]+)\"", RegexOptions.IgnoreCase);
                if (mv.Success)
                {
                    string[] vparts = Regex.Split(mv.Groups[1].Value.Trim(), "[ ,]+", RegexOptions.CultureInvariant);
                    double vw;
                    if (vparts.Length >= 4 && double.TryParse(vparts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out vw) && vw > 0) return vw;
                }
                Match mw = Regex.Match(svg, "\\bwidth\\s*=\\s*\"([0-9.+-]+)", RegexOptions.IgnoreCase);
                double width;
                if (mw.Success && double.TryParse(mw.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width) && width > 0) return width;
            }
            catch { }
            return 0.0;
        }

        /// <summary>
        /// Summarises the early seed preview. Values from its own status file win; the shared
        /// status file supplies the live state and fills in a seed-ready flag or length only when
        /// the seed file lacked them. Age comes from the seed file's created time, so it stays "-"
        /// when that file is missing.
        /// </summary>
        private static string BuildDeepNestEarlySeedSummary892(string benchmarkFolder)
        {
            try
            {
                string seedPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED.svg");
                string currentPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_STATUS.json");
                string statusPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED_STATUS_PATCH892.json");
                bool ready = File.Exists(seedPath) && new FileInfo(seedPath).Length > 0;
                bool persistent = File.Exists(statusPath) && new FileInfo(statusPath).Length > 0;
                string liveState = string.Empty, seedReady = string.Empty, seedLength = string.Empty, created = string.Empty;
                if (persistent)
                {
                    string json = File.ReadAllText(statusPath, Encoding.UTF8);
                    seedReady = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "seedReady"));
                    seedLength = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "seedLengthMm"));
                    created = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "created"));
                }
                if (File.Exists(currentPath))
                {
                    string json = File.ReadAllText(currentPath, Encoding.UTF8);
                    liveState = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "state"));
                    if (string.IsNullOrWhiteSpace(seedReady)) seedReady = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "seedReady"));
                    if (string.IsNullOrWhiteSpace(seedLength)) seedLength = CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "seedLengthMm"));
                }
                string age = "-";
                DateTime createdAt;
                if (!string.IsNullOrWhiteSpace(created) && DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out createdAt))
                {
                    double sec = 0.0;
                    sec = Math.Round(Math.Max(0.0, (DateTime.Now.ToUniversalTime() - createdAt.ToUniversalTime()).TotalSeconds), 1);
                    age = sec.ToString(CultureInfo.InvariantCulture);
                }
                return "PATCH 892 DEEPNEST EARLY SEED PERSISTENT: ready=" + (ready ? "si" : "no") +
                       ", persistent=" + (persistent ? "si" : "no") +
                       ", live-state=" + Safe(liveState) +
                       ", seed-ready=" + Safe(seedReady) +
                       ", seed-L=" + Safe(seedLength) + "mm" +
                       ", seed-age-s=" + Safe(age) +
                       ", file=" + Safe(seedPath);
            }
            catch (Exception e) { return "PATCH 892 DEEPNEST EARLY SEED PERSISTENT: status=failed:" + Safe(e.GetType().Name); }
        }
    }
}
