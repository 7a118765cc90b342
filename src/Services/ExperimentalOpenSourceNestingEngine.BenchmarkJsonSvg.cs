/*
 * Writes diagnostic exports for an external strip-packing benchmark: a JSON description of the
 * pieces, a guide SVG with strip rectangles and labelled pieces, and a bare SVG that holds only
 * the movable contours. All three builders use the same pipeline. Each contour is filtered to
 * finite points, and its axis-aligned bounds are found. The contour is shifted so those bounds
 * start at (0,0). Text is then appended by hand through the shared number and escaping helpers.
 * Locked pieces never become movable shapes; they are written only as bounding-box obstacle
 * records, taken from their own unshifted bounds. The upper-bound helper builds the width list
 * that the two full exports expect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    /// <summary>
    /// Downstream-only external open-source nesting experiment. It is never consulted by
    /// PriveVia layout, geometry, ISO serialization, preview, or legacy manufacturing paths.
    /// </summary>
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// Emits hand-formatted JSON whose structure depends on every comma branch matching the
        /// element counts. `recommendedUpperBoundsMm` and `rotations` are enumerated without null
        /// checks, so callers must pass lists. `lockedObstacles790` may be null, which yields an
        /// empty obstacle array.
        /// </summary>
        private static string BuildNestingBenchmarkJson658(IsoDocument document, IReadOnlyList<IsoPiece> pieces, IReadOnlyList<double> rotations, double declaredMattressWidthMm, double stripHeightMm, double rawExpandableWidthMm, IReadOnlyList<double> recommendedUpperBoundsMm, double bufferMm, IReadOnlyList<IsoPiece> lockedObstacles790 = null)
        {
            // Pre-sized to 256 K characters so that large contour lists rarely force the buffer to
            // grow.
            var sb = new StringBuilder(256 * 1024);
            sb.AppendLine("{");
            sb.AppendLine("  \"format\": \"PriveVia.NestingBenchmark.v2\",");
            sb.AppendLine("  \"patch\": \"658D\",");
            // The round-trip "O" format gives an ISO 8601 UTC timestamp that does not depend on
            // culture.
            sb.Append("  \"createdUtc\": ").Append(JsonString658(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))).AppendLine(",");
            sb.AppendLine("  \"purpose\": \"external irregular strip-packing benchmark; diagnostic only; local bounds are normalized; includes solver-clean SVG without guide rectangles; does not affect ISO/GBR/PLT export\",");
            sb.AppendLine("  \"objective\": {");
            sb.AppendLine("    \"type\": \"minimize_length\",");
            sb.Append("    \"fixedHeightMm\": ").Append(JsonNumber658(stripHeightMm)).AppendLine(",");
            sb.AppendLine("    \"lengthIsOptimizationVariable\": true");
            sb.AppendLine("  },");
            sb.AppendLine("  \"strip\": {");
            sb.Append("    \"heightMm\": ").Append(JsonNumber658(stripHeightMm)).AppendLine(",");
            sb.Append("    \"declaredMattressWidthMm\": ").Append(JsonNumber658(declaredMattressWidthMm)).AppendLine(",");
            // The length hint repeats the declared mattress width. Length is the free variable, so
            // this only gives the solver a starting value.
            sb.Append("    \"initialLengthHintMm\": ").Append(JsonNumber658(declaredMattressWidthMm)).AppendLine(",");
            sb.Append("    \"rawExpandableWidthMm\": ").Append(JsonNumber658(rawExpandableWidthMm)).AppendLine(",");
            sb.Append("    \"recommendedUpperBoundsMm\": [").Append(string.Join(", ", recommendedUpperBoundsMm.Select(JsonNumber658))).AppendLine("],");
            sb.Append("    \"documentWidthMm\": ").Append(JsonNumber658(document.Width)).AppendLine(",");
            sb.Append("    \"documentHeightMm\": ").Append(JsonNumber658(document.Height)).AppendLine(",");
            sb.Append("    \"bufferMm\": ").Append(JsonNumber658(bufferMm)).AppendLine();
            sb.AppendLine("  },");
            sb.Append("  \"allowedRotationsDeg\": [").Append(string.Join(", ", rotations.Select(JsonNumber658))).AppendLine("],");
            sb.AppendLine("  \"pieceCoordinates\": \"local_origin_normalized_mm_no_current_layout_pose; sourceBoundsMm preserves original import/layout coordinates\",");
            sb.AppendLine("  \"lockedObstacles\": [");
            // Writes the obstacle objects and their separating commas into the array that was just
            // opened. The helper writes no brackets of its own.
            AppendDeepNestLockedObstaclesJson790(sb, lockedObstacles790);
            sb.AppendLine("  ],");
            sb.AppendLine("  \"pieces\": [");
            // Every input piece is written, even one with no usable contour. The JSON "index"
            // therefore counts over the unfiltered list, while the SVG exports skip pieces with
            // fewer than three points. The two indices can differ for the same piece.
            for (int idx = 0; idx < pieces.Count; idx++)
            {
                var piece = pieces[idx];
                // Null and non-finite points are dropped before the bounds are taken, so one bad
                // vertex cannot stretch the bounds or reach the output.
                var contour = (piece.Contour?.Where(p => p != null && IsFinite658(p.X) && IsFinite658(p.Y))
                    .ToList()) ?? new List<IsoPoint>();
                var source = BoundsOfPoints658(contour);
                // The bounds' top-left corner becomes the local origin. For example, points
                // (10,5), (30,5), (30,25) give origin (10,5) and local points (0,0), (20,0),
                // (20,20).
                double originX = source.IsEmpty ? 0.0 : source.Left;
                double originY = source.IsEmpty ? 0.0 : source.Top;
                sb.AppendLine("    {");
                sb.Append("      \"index\": ").Append(idx + 1).AppendLine(",");
                sb.Append("      \"id\": ").Append(JsonString658(piece.Name ?? $"Piece{idx + 1}")).AppendLine(",");
                sb.Append("      \"sourceOffsetX\": ").Append(JsonNumber658(piece.OffsetX)).AppendLine(",");
                sb.Append("      \"sourceOffsetY\": ").Append(JsonNumber658(piece.OffsetY)).AppendLine(",");
                sb.Append("      \"sourceLocked\": ").Append(piece.Locked ? "true" : "false").AppendLine(",");
                // An empty contour reports zero size. A single point is not empty and also gives
                // zero width and height.
                double width = source.IsEmpty ? 0.0 : source.Width;
                double height = source.IsEmpty ? 0.0 : source.Height;
                sb.AppendLine("      \"sourceBoundsMm\": {");
                sb.Append("        \"minX\": ").Append(JsonNumber658(originX)).AppendLine(",");
                sb.Append("        \"minY\": ").Append(JsonNumber658(originY)).AppendLine(",");
                sb.Append("        \"width\": ").Append(JsonNumber658(width)).AppendLine(",");
                sb.Append("        \"height\": ").Append(JsonNumber658(height)).AppendLine();
                sb.AppendLine("      },");
                sb.AppendLine("      \"localBoundsMm\": {");
                sb.AppendLine("        \"minX\": 0,");
                sb.AppendLine("        \"minY\": 0,");
                sb.Append("        \"width\": ").Append(JsonNumber658(width)).AppendLine(",");
                sb.Append("        \"height\": ").Append(JsonNumber658(height)).AppendLine();
                sb.AppendLine("      },");
                // Same values as "localBoundsMm", written a second time under another key.
                sb.AppendLine("      \"boundsLocalMm\": {");
                sb.AppendLine("        \"minX\": 0,");
                sb.AppendLine("        \"minY\": 0,");
                sb.Append("        \"width\": ").Append(JsonNumber658(width)).AppendLine(",");
                sb.Append("        \"height\": ").Append(JsonNumber658(height)).AppendLine();
                sb.AppendLine("      },");
                sb.AppendLine("      \"contourLocalMm\": [");
                for (int p = 0; p < contour.Count; p++)
                {
                    var pt = contour[p];
                    // The comma is left off after the last point, so the array stays valid JSON.
                    sb.Append("        [")
                      .Append(JsonNumber658(pt.X - originX)).Append(", ")
                      .Append(JsonNumber658(pt.Y - originY)).Append(p + 1 < contour.Count ? "]," : "]")
                      .AppendLine();
                }
                sb.AppendLine("      ],");
                sb.AppendLine("      \"holesLocalMm\": [");
                // Holes are shifted by the contour's origin, not their own. A hole outside the
                // contour bounds gets negative or over-size local coordinates. The diameter is
                // written unchanged.
                var holes = (piece.Holes?.Where(h => h != null && h.Center != null && IsFinite658(h.Center.X) && IsFinite658(h.Center.Y)).ToList()) ?? new List<IsoHole>();
                for (int h = 0; h < holes.Count; h++)
                {
                    var hole = holes[h];
                    sb.Append("        {\"x\": ").Append(JsonNumber658(hole.Center.X - originX))
                      .Append(", \"y\": ").Append(JsonNumber658(hole.Center.Y - originY))
                      .Append(", \"diameter\": ").Append(JsonNumber658(hole.Diameter))
                      .Append(", \"type\": ").Append(JsonString658(hole.Type.ToString()))
                      .Append(h + 1 < holes.Count ? "}," : "}")
                      .AppendLine();
                }
                sb.AppendLine("      ],");
                sb.Append("      \"allowedRotationsDeg\": [").Append(string.Join(", ", rotations.Select(JsonNumber658))).AppendLine("]");
                // Closes the piece object, with a comma only when another piece follows.
                sb.Append(idx + 1 < pieces.Count ? "    }," : "    }").AppendLine();
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a human-facing SVG. It has the declared-width rectangle and each recommended
        /// bound as strip outlines at the top, with the normalized pieces laid out below in a
        /// near-square grid. Pieces are not placed in nesting positions.
        /// </summary>
        private static string BuildNestingBenchmarkSvg658(IReadOnlyList<IsoPiece> pieces, IReadOnlyList<double> rotations, double declaredMattressWidthMm, double stripHeightMm, double rawExpandableWidthMm, IReadOnlyList<double> recommendedUpperBoundsMm, double bufferMm, IReadOnlyList<IsoPiece> lockedObstacles790 = null)
        {
            // Holds only pieces that can form a polygon, so grid slots and "data-index" values
            // count these pieces alone.
            var local = new List<(IsoPiece Piece, List<Point> Pts, Rect Bounds)>();
            foreach (var p in pieces)
            {
                var src = ((p.Contour?.Where(pt => pt != null && IsFinite658(pt.X) && IsFinite658(pt.Y))
                    .Select(pt => new Point(pt.X, pt.Y))
                    .ToList()) ?? new List<Point>());
                var b = BoundsOfPoints658(src);
                // Fewer than three finite points cannot form a closed outline, so the piece is
                // left out of the drawing.
                if (src.Count < 3 || b.IsEmpty) continue;
                var pts = src.Select(pt => new Point(pt.X - b.Left, pt.Y - b.Top)).ToList();
                // Width and height are floored at 1 mm. Collinear points give a non-empty but
                // zero-thick rectangle, and the floor keeps it from collapsing the cell size.
                local.Add((p, pts, new Rect(0, 0, Math.Max(1, b.Width), Math.Max(1, b.Height))));
            }

            // Every cell is sized to the largest piece plus margin, with an 80 mm minimum. With no
            // pieces, DefaultIfEmpty gives 80 + 20 = 100. Height adds 28 rather than 20 to leave
            // room for the label drawn 10 mm below each piece.
            double cellW = Math.Max(80, local.Select(x => x.Bounds.Width).DefaultIfEmpty(80).Max() + 20);
            double cellH = Math.Max(80, local.Select(x => x.Bounds.Height).DefaultIfEmpty(80).Max() + 28);
            // Columns are the ceiling of the square root of the count. For example, 10 pieces
            // gives 4 columns and 3 rows.
            int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, local.Count))));
            int rows = Math.Max(1, (int)Math.Ceiling(local.Count / (double)cols));
            // The canvas must be wide enough for the widest guide rectangle. With no recommended
            // bounds, it falls back to the declared width, floored at 1.
            double maxHintWidth654 = recommendedUpperBoundsMm != null && recommendedUpperBoundsMm.Count > 0 ? recommendedUpperBoundsMm.Max() : Math.Max(declaredMattressWidthMm, 1.0);
            // The piece grid starts 40 mm below the strip outline. For example, a 1500 mm strip,
            // 10 pieces and a largest piece of 300×200 give cells of 320×228. That makes a height
            // of 1540 + 3×228 + 20 = 2244.
            double stripScreenY = stripHeightMm + 40.0;
            double svgWidth = Math.Max(maxHintWidth654 + 20.0, cols * cellW + 20.0);
            double svgHeight = stripScreenY + rows * cellH + 20.0;

            var sb = new StringBuilder(256 * 1024);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            // Width and height are in mm and the viewBox uses the same numbers, so one user unit
            // is one millimetre.
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" ")
              .Append("width=\"").Append(XmlNumber658(svgWidth)).Append("mm\" height=\"").Append(XmlNumber658(svgHeight)).Append("mm\" ")
              .Append("viewBox=\"0 0 ").Append(XmlNumber658(svgWidth)).Append(' ').Append(XmlNumber658(svgHeight)).Append("\" ")
              .Append("data-format=\"PriveVia.NestingBenchmark.v2\" data-patch=\"658D\" ")
              .Append("data-objective=\"minimize-length\" ")
              .Append("data-strip-height-mm=\"").Append(XmlNumber658(stripHeightMm)).Append("\" ")
              .Append("data-declared-mattress-width-mm=\"").Append(XmlNumber658(declaredMattressWidthMm)).Append("\" ")
              .Append("data-initial-length-hint-mm=\"").Append(XmlNumber658(declaredMattressWidthMm)).Append("\" ")
              .Append("data-raw-expandable-width-mm=\"").Append(XmlNumber658(rawExpandableWidthMm)).Append("\" ")
              .Append("data-recommended-upper-bounds-mm=\"").Append(XmlEscape658(FormatRotationList658(recommendedUpperBoundsMm))).Append("\" ")
              .Append("data-buffer-mm=\"").Append(XmlNumber658(bufferMm)).Append("\" ")
              .Append("data-allowed-rotations-deg=\"").Append(XmlEscape658(FormatRotationList658(rotations))).Append("\">\n");
            sb.Append("  <metadata>Diagnostic export only. Objective=minimize length with fixed strip height; locked pieces are fixed obstacles for MelteLor post-document validation; it does not alter PriveVia ISO/GBR/PLT exports.</metadata>\n");
            // The obstacle group is always written, even when no locked pieces qualify, in which
            // case its count is 0.
            AppendDeepNestLockedObstaclesSvgMetadata790(sb, lockedObstacles790);
            sb.Append("  <rect x=\"0\" y=\"0\" width=\"").Append(XmlNumber658(declaredMattressWidthMm)).Append("\" height=\"").Append(XmlNumber658(stripHeightMm)).Append("\" fill=\"none\" stroke=\"#555\" stroke-width=\"1\" data-role=\"initial-length-hint\"/>\n");
            if (recommendedUpperBoundsMm != null)
            {
                // Non-finite widths are dropped, and duplicates are merged so that each distinct
                // bound draws one outline, narrowest first.
                foreach (var w in recommendedUpperBoundsMm.Where(IsFinite658).Distinct().OrderBy(v => v))
                {
                    sb.Append("  <rect x=\"0\" y=\"0\" width=\"").Append(XmlNumber658(w)).Append("\" height=\"").Append(XmlNumber658(stripHeightMm)).Append("\" fill=\"none\" stroke=\"#bbb\" stroke-width=\"0.5\" data-role=\"recommended-upper-bound\" data-width-mm=\"").Append(XmlNumber658(w)).Append("\"/>\n");
                }
            }
            sb.Append("  <g id=\"PriveViaBenchmarkPieces\" data-role=\"pieces\" data-coordinate-space=\"local-origin-normalized-mm\">\n");
            for (int idx = 0; idx < local.Count; idx++)
            {
                var item = local[idx];
                int col = idx % cols;
                int row = idx / cols;
                // Each piece is drawn in its own cell through a translate transform. Its path
                // keeps local coordinates, with a 10 mm left margin. For example, column 2 with
                // 320 mm cells gives tx = 650.
                double tx = 10.0 + col * cellW;
                double ty = stripScreenY + row * cellH;
                string d = BuildSvgPath658(item.Pts);
                string pieceId = item.Piece.Name ?? $"Piece{idx + 1}";
                string safe = XmlEscape658(pieceId);
                // The raw name is kept in "data-piece-id". The element id uses the restricted
                // sanitized form, because raw names may hold characters that are not valid in an
                // id.
                string safeSvgId = XmlEscape658(ToSvgSafeId658(pieceId, idx + 1));
                sb.Append("    <g id=\"").Append(safeSvgId).Append("_group\" data-role=\"piece\" data-piece-id=\"").Append(safe).Append("\" data-index=\"").Append(idx + 1).Append("\" transform=\"translate(").Append(XmlNumber658(tx)).Append(' ').Append(XmlNumber658(ty)).Append(")\">\n");
                sb.Append("      <path id=\"").Append(safeSvgId).Append("\" data-role=\"piece-contour\" data-piece-id=\"").Append(safe).Append("\" data-index=\"").Append(idx + 1).Append("\" d=\"").Append(d).Append("\" fill=\"none\" stroke=\"#000\" stroke-width=\"1\"/>\n");
                // The label baseline sits 10 mm below the piece's floored height, inside the 28 mm
                // of extra cell height.
                sb.Append("      <text x=\"0\" y=\"").Append(XmlNumber658(item.Bounds.Height + 10.0)).Append("\" font-size=\"8\" data-role=\"piece-label\" data-piece-id=\"").Append(safe).Append("\">").Append(safe).Append("</text>\n");
                sb.Append("    </g>\n");
            }
            sb.Append("  </g>\n");
            sb.Append("</svg>\n");
            return sb.ToString();
        }


        /// <summary>
        /// Builds the solver-facing SVG with the same filtering and grid layout as the guide SVG.
        /// It has no strip or bound rectangles and no text labels. Cells add only 20 mm of height,
        /// and the grid begins at a 10 mm top margin instead of below a strip outline.
        /// </summary>
        private static string BuildNestingBenchmarkSolverCleanSvg658(IReadOnlyList<IsoPiece> pieces, IReadOnlyList<double> rotations, double stripHeightMm, double bufferMm, IReadOnlyList<IsoPiece> lockedObstacles790 = null)
        {
            // The solver-clean artifact carries movable contours only, normalized
            // to true part bounds, with no fixed/recommended width rectangles inside the SVG.
            // The strip height remains explicit in the metadata attributes.
            var local = new List<(IsoPiece Piece, List<Point> Pts, Rect Bounds)>();
            foreach (var p in pieces)
            {
                var src = ((p.Contour?.Where(pt => pt != null && IsFinite658(pt.X) && IsFinite658(pt.Y))
                    .Select(pt => new Point(pt.X, pt.Y))
                    .ToList()) ?? new List<Point>());
                var b = BoundsOfPoints658(src);
                if (src.Count < 3 || b.IsEmpty) continue;
                var pts = src.Select(pt => new Point(pt.X - b.Left, pt.Y - b.Top)).ToList();
                local.Add((p, pts, new Rect(0, 0, Math.Max(1, b.Width), Math.Max(1, b.Height))));
            }

            double cellW = Math.Max(80, local.Select(x => x.Bounds.Width).DefaultIfEmpty(80).Max() + 20);
            double cellH = Math.Max(80, local.Select(x => x.Bounds.Height).DefaultIfEmpty(80).Max() + 20);
            int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(Math.Max(1, local.Count))));
            int rows = Math.Max(1, (int)Math.Ceiling(local.Count / (double)cols));
            // With no strip outline to fit, the canvas is sized only by the grid, floored at 1 mm
            // in each direction.
            double svgWidth = Math.Max(1.0, cols * cellW + 20.0);
            double svgHeight = Math.Max(1.0, rows * cellH + 20.0);

            var sb = new StringBuilder(256 * 1024);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" ")
              .Append("width=\"").Append(XmlNumber658(svgWidth)).Append("mm\" height=\"").Append(XmlNumber658(svgHeight)).Append("mm\" ")
              .Append("viewBox=\"0 0 ").Append(XmlNumber658(svgWidth)).Append(' ').Append(XmlNumber658(svgHeight)).Append("\" ")
              .Append("data-format=\"PriveVia.NestingBenchmark.v2\" data-patch=\"658D\" ")
              .Append("data-role=\"solver-clean-svg\" ")
              .Append("data-objective=\"minimize-length\" ")
              .Append("data-strip-height-mm=\"").Append(XmlNumber658(stripHeightMm)).Append("\" ")
              .Append("data-buffer-mm=\"").Append(XmlNumber658(bufferMm)).Append("\" ")
              .Append("data-allowed-rotations-deg=\"").Append(XmlEscape658(FormatRotationList658(rotations))).Append("\">\n");
            sb.Append("  <metadata>Solver-clean export: movable piece contours only. Locked MelteLor pieces are not exported as movable parts; they are written as metadata-only fixed obstacles and remain protected by post-document validation. Diagnostic only; it does not alter PriveVia ISO/GBR/PLT exports.</metadata>\n");
            AppendDeepNestLockedObstaclesSvgMetadata790(sb, lockedObstacles790);
            sb.Append("  <g id=\"PriveViaSolverCleanPieces\" data-role=\"pieces\" data-coordinate-space=\"local-origin-normalized-mm\" data-no-guide-rectangles=\"true\" data-no-labels=\"true\">\n");
            for (int idx = 0; idx < local.Count; idx++)
            {
                var item = local[idx];
                int col = idx % cols;
                int row = idx / cols;
                double tx = 10.0 + col * cellW;
                double ty = 10.0 + row * cellH;
                string d = BuildSvgPath658(item.Pts);
                string pieceId = item.Piece.Name ?? $"Piece{idx + 1}";
                string safe = XmlEscape658(pieceId);
                string safeSvgId = XmlEscape658(ToSvgSafeId658(pieceId, idx + 1));
                // The "_solver_group" suffix keeps the group ids distinct from the path ids that
                // share the same sanitized base.
                sb.Append("    <g id=\"").Append(safeSvgId).Append("_solver_group\" data-role=\"piece\" data-piece-id=\"").Append(safe).Append("\" data-index=\"").Append(idx + 1).Append("\" transform=\"translate(").Append(XmlNumber658(tx)).Append(' ').Append(XmlNumber658(ty)).Append(")\">\n");
                sb.Append("      <path id=\"").Append(safeSvgId).Append("\" data-role=\"piece-contour\" data-piece-id=\"").Append(safe).Append("\" data-index=\"").Append(idx + 1).Append("\" d=\"").Append(d).Append("\" fill=\"none\" stroke=\"#000\" stroke-width=\"1\"/>\n");
                sb.Append("    </g>\n");
            }
            sb.Append("  </g>\n");
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        /// <summary>
        /// Appends one JSON object per qualifying locked piece, in input order. The caller supplies
        /// the enclosing array brackets. Coordinates are the piece's own bounds, not normalized
        /// like the movable pieces.
        /// </summary>
        private static void AppendDeepNestLockedObstaclesJson790(System.Text.StringBuilder sb, IReadOnlyList<IsoPiece> lockedObstacles)
        {
            var obstacles = BuildDeepNestLockedObstacleRecords790(lockedObstacles);
            for (int i = 0; i < obstacles.Count; i++)
            {
                var o = obstacles[i];
                sb.AppendLine("    {");
                sb.Append("      \"id\": ").Append(JsonString658(o.Id)).AppendLine(",");
                sb.Append("      \"xMm\": ").Append(JsonNumber658(o.Bounds.Left)).AppendLine(",");
                sb.Append("      \"yMm\": ").Append(JsonNumber658(o.Bounds.Top)).AppendLine(",");
                sb.Append("      \"widthMm\": ").Append(JsonNumber658(o.Bounds.Width)).AppendLine(",");
                sb.Append("      \"heightMm\": ").Append(JsonNumber658(o.Bounds.Height)).AppendLine(",");
                // Always true, because the record builder keeps only locked pieces.
                sb.Append("      \"locked\": true").AppendLine();
                sb.Append(i + 1 < obstacles.Count ? "    }," : "    }").AppendLine();
            }
        }

        /// <summary>
        /// Wraps the obstacle records in an SVG group as metadata elements. They carry position and
        /// size as attributes but draw nothing, so a solver reading shapes will not treat them as
        /// parts.
        /// </summary>
        private static void AppendDeepNestLockedObstaclesSvgMetadata790(System.Text.StringBuilder sb, IReadOnlyList<IsoPiece> lockedObstacles)
        {
            var obstacles = BuildDeepNestLockedObstacleRecords790(lockedObstacles);
            sb.Append("  <g id=\"PriveViaLockedObstacles\" data-role=\"fixed-obstacles\" data-count=\"")
              .Append(obstacles.Count.ToString(CultureInfo.InvariantCulture))
              .Append("\" data-contract=\"metadata-only-post-document-gate\">\n");
            for (int i = 0; i < obstacles.Count; i++)
            {
                var o = obstacles[i];
                sb.Append("    <metadata data-role=\"fixed-obstacle\" data-piece-id=\"")
                  .Append(XmlEscape658(o.Id))
                  .Append("\" data-x-mm=\"")
                  .Append(XmlNumber658(o.Bounds.Left))
                  .Append("\" data-y-mm=\"")
                  .Append(XmlNumber658(o.Bounds.Top))
                  .Append("\" data-width-mm=\"")
                  .Append(XmlNumber658(o.Bounds.Width))
                  .Append("\" data-height-mm=\"")
                  .Append(XmlNumber658(o.Bounds.Height))
                  .Append("\">locked-piece-obstacle</metadata>\n");
            }
            sb.Append("  </g>\n");
        }

        /// <summary>
        /// Turns a possibly null list into obstacle records. It drops null or unlocked pieces, and
        /// pieces whose bounds are empty or have non-finite size.
        /// </summary>
        private static List<DeepNestLockedObstacleRecord790> BuildDeepNestLockedObstacleRecords790(IReadOnlyList<IsoPiece> lockedObstacles)
        {
            var records = new List<DeepNestLockedObstacleRecord790>();
            if (lockedObstacles == null) return records;
            for (int i = 0; i < lockedObstacles.Count; i++)
            {
                var piece = lockedObstacles[i];
                if (piece == null || !piece.Locked) continue;
                Rect bounds = piece.Bounds;
                if (bounds.IsEmpty || !IsFinite658(bounds.Width) || !IsFinite658(bounds.Height)) continue;
                // The fallback id counts over the input list, skipped entries included. An unnamed
                // third entry becomes "Locked3" even if earlier entries were dropped.
                records.Add(new DeepNestLockedObstacleRecord790 { Id = piece.Name ?? $"Locked{i + 1}", Bounds = bounds });
            }
            return records;
        }

        // Limiti superiori consigliati per la lunghezza della striscia: larghezza dichiarata,
        // larghezza espandibile grezza e il loro punto medio.
        private static IReadOnlyList<double> BuildBenchmarkUpperBounds658(double declaredMattressWidthMm, double rawExpandableWidthMm)
        {
            // Both inputs are listed first and are filtered together afterwards, so a non-positive
            // or non-finite value simply drops out.
            var values = new List<double> { declaredMattressWidthMm, rawExpandableWidthMm };
            // The midpoint is added only when the raw width actually extends a positive declared
            // width. For example, 1600 and 1800 give [1600, 1700, 1800]. 1600 and 1500 give just
            // [1500, 1600].
            if (IsFinite658(declaredMattressWidthMm) && IsFinite658(rawExpandableWidthMm) && rawExpandableWidthMm > declaredMattressWidthMm && declaredMattressWidthMm > 0)
                values.Add((declaredMattressWidthMm + rawExpandableWidthMm) * 0.5);
            // Rounding to 3 decimals before Distinct merges values that differ only below 0.001
            // mm. Sorting yields ascending bounds.
            return values
                .Where(v => IsFinite658(v) && v > 0)
                .Select(v => Math.Round(v, 3))
                .Distinct()
                .OrderBy(v => v)
                .ToList();
        }

        private static bool IsFinite658(double value) => double.IsFinite(value);

        /// <summary>
        /// Shared number formatter for JSON and SVG. It never emits NaN or Infinity, which JSON
        /// cannot hold; it writes them as 0. Otherwise it rounds to 3 decimals and drops trailing
        /// zeros, so 12.34567 becomes "12.346" and 5.0 becomes "5".
        /// </summary>
        private static string JsonNumber658(double value)
        {
            if (!double.IsFinite(value)) value = 0.0;
            return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a quoted JSON string literal. Null is written as an empty string. Characters at
        /// or above space, non-ASCII included, are copied unchanged.
        /// </summary>
        private static string JsonString658(string value)
        {
            var sb = new StringBuilder((value?.Length ?? 0) + 2);
            sb.Append('"');
            foreach (char c in value ?? string.Empty)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// SVG attributes reuse the JSON formatting, so both files carry identical digits for the
        /// same value.
        /// </summary>
        private static string XmlNumber658(double value) => JsonNumber658(value);

        private static string XmlEscape658(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // The ampersand is replaced first. If it came later, the ampersands in the entities
            // added for the other characters would be escaped a second time.
            return value.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Replaces every character outside letters, digits, underscore, hyphen, colon and period
        /// with '_'. It then makes sure the id begins with a letter or underscore. For example, "12
        /// front" becomes "12_front" and then "N_12_front".
        /// </summary>
        private static string ToSvgSafeId658(string raw, int fallbackIndex)
        {
            string safe = System.Text.RegularExpressions.Regex.Replace(raw ?? string.Empty, "[^A-Za-z0-9_\\-:.]", "_");
            // Spaces become underscores above, so this branch is taken only for an empty or null
            // name. That name becomes "N" plus the 1-based index, with the index floored at 1.
            if (string.IsNullOrWhiteSpace(safe)) safe = "N" + Math.Max(1, fallbackIndex).ToString(CultureInfo.InvariantCulture);
            if (!char.IsLetter(safe[0]) && safe[0] != '_') safe = "N_" + safe;
            return safe;
        }

        private static string FormatRotationList658(IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0) return "-";
            // Non-finite entries are skipped. Values are formatted to at most 3 decimals with no
            // spaces after commas, unlike the JSON arrays.
            return string.Join(",", values.Where(double.IsFinite).Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
        }

        // Testo su una riga sola per i riepiloghi diagnostici.
        private static string SanitizeDiagnosticText658(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "-";
            // Runs of whitespace, line breaks included, collapse to one space. Output longer than
            // 240 characters is cut and given "...", so it can reach 243 characters.
            string text = System.Text.RegularExpressions.Regex.Replace(value, "\\s+", " ").Trim();
            return text.Length <= 240 ? text : text.Substring(0, 240) + "...";
        }

        private static Rect BoundsOfPoints658(IReadOnlyList<IsoPoint> points)
        {
            // Converts to WPF points, skipping null entries, and delegates to the Point overload.
            return BoundsOfPoints658((points ?? Array.Empty<IsoPoint>()).Where(p => p != null).Select(p => new Point(p.X, p.Y)).ToList());
        }

        /// <summary>
        /// Unions every finite point into a rectangle that starts as Rect.Empty. With no finite
        /// points it stays empty. A single point yields a zero-size rectangle at that point, which
        /// is not empty.
        /// </summary>
        private static Rect BoundsOfPoints658(IReadOnlyList<Point> points)
        {
            Rect bounds = Rect.Empty;
            foreach (Point p in points ?? Array.Empty<Point>())
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) continue;
                bounds.Union(p);
            }
            return bounds;
        }

        /// <summary>
        /// Writes an absolute move to the first point and straight lines to the rest. It then
        /// closes with Z, so the outline returns to its start without repeating the first point.
        /// For example, three points give "M 0 0 L 20 0 L 20 20 Z".
        /// </summary>
        private static string BuildSvgPath658(IReadOnlyList<Point> points)
        {
            if (points == null || points.Count == 0) return string.Empty;
            var sb = new StringBuilder(points.Count * 16);
            for (int i = 0; i < points.Count; i++)
            {
                sb.Append(i == 0 ? "M " : " L ").Append(XmlNumber658(points[i].X)).Append(' ').Append(XmlNumber658(points[i].Y));
            }
            return sb.Append(" Z").ToString();
        }
    }
}
