/*
 * Recovers a finished nesting result from a placements JSON file named in a summary string, and
 * provides small stateless helpers for the fast physical nesting core.
 * TryBuildDeepNestInternalTransactionalCandidate691 takes the path from the summary and falls back
 * to the newest matching JSON in the same folder. It checks the file's counters, then matches each
 * entry to a piece by id or name and to a prepared variant by rotation before building offsets.
 * The JSON is read with regular expressions through ReadJsonNumber691, ParseDoubleInvariant691 and
 * JsonUnescape691, so key order inside each entry matters. The remaining helpers cover rotation
 * normalization, overlap measures, 0.1 mm snapping, candidate ranking and offsets derived from
 * variant bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// PATCH 691 — Recovery sicuro dal risultato interno documentale.
        ///
        /// Leggo il placements-json prodotto dal browser interno 690 e lo promuovo solo se
        /// completo, senza coppie invalide né violazioni di buffer, e se ogni pezzo e ogni
        /// variante di rotazione vengono riconosciuti. Se qualcosa non torna restituisco false
        /// con il motivo in problem.
        /// </summary>
        private static bool TryBuildDeepNestInternalTransactionalCandidate691(
            string patch690Summary,
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PolygonNesting.PreparedPolygon> preparedVariants,
            out Dictionary<IsoPiece, ExperimentalPiecePlacement> placements,
            out double envelopeWidthMm,
            out double envelopeHeightMm,
            out string placementsJsonPath,
            out string problem)
        {
            // Every out value gets a default first, so each return path, early or not, leaves all
            // of them defined.
            placements = new Dictionary<IsoPiece, ExperimentalPiecePlacement>();
            envelopeWidthMm = 0;
            envelopeHeightMm = 0;
            placementsJsonPath = string.Empty;
            problem = "unknown";

            // Any exception, including I/O errors and number overflow, falls into the catch at the
            // end, which empties placements and zeroes the envelope.
            try
            {
                if (string.IsNullOrWhiteSpace(patch690Summary))
                {
                    problem = "summary-690-vuoto";
                    return false;
                }

                // The summary must contain complete-candidate=si, compared case-insensitively; any
                // other value rejects it.
                if (patch690Summary.IndexOf("complete-candidate=si", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    problem = "candidato-690-non-completo";
                    return false;
                }

                // Captures the text after placements-json= up to the first .json, stopping at a
                // comma or line break. Because the quantifier is lazy, a path containing an
                // earlier .json is cut at that point. For example, "placements-json=out\a.json,
                // x=1" yields out\a.json.
                var pathMatch = Regex.Match(
                    patch690Summary,
                    @"placements-json=(?<path>[^,\r\n]+?\.json)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!pathMatch.Success)
                {
                    problem = "placements-json-non-trovato-nel-summary-690";
                    return false;
                }

                placementsJsonPath = pathMatch.Groups["path"].Value.Trim();
                // When the captured path is not on disk, two fallbacks are tried in order before
                // the method gives up.
                if (string.IsNullOrWhiteSpace(placementsJsonPath) || !File.Exists(placementsJsonPath))
                {
                    // rawPath keeps the path as captured, so the folder fallback and the error
                    // message use it even if placementsJsonPath is replaced.
                    var rawPath = placementsJsonPath ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(rawPath) &&
                        !rawPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        var withJson = rawPath + ".json";
                        if (File.Exists(withJson))
                            placementsJsonPath = withJson;
                    }

                    if (string.IsNullOrWhiteSpace(placementsJsonPath) || !File.Exists(placementsJsonPath))
                    {
                        try
                        {
                            // Searches the captured path's folder for files matching either name
                            // pattern and picks the one written most recently, regardless of which
                            // pattern it matched.
                            var dir = string.IsNullOrWhiteSpace(rawPath) ? string.Empty : Path.GetDirectoryName(rawPath);
                            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                            {
                                var candidate = Directory.GetFiles(dir, "DeepNestInternalDocumentPlacements_PATCH692_*.json")
                                    .Concat(Directory.GetFiles(dir, "DeepNestInternalPlacements_PATCH690_*.json"))
                                    .OrderByDescending(File.GetLastWriteTimeUtc)
                                    .FirstOrDefault();
                                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                                    placementsJsonPath = candidate;
                            }
                        }
                        catch
                        {
                            // il path resta non valido e il fallback parte sotto.
                        }
                    }

                    if (string.IsNullOrWhiteSpace(placementsJsonPath) || !File.Exists(placementsJsonPath))
                    {
                        // The error reports the captured path, not any fallback that was tried.
                        problem = "placements-json-non-esiste:" + rawPath;
                        return false;
                    }
                }

                var json = File.ReadAllText(placementsJsonPath, System.Text.Encoding.UTF8);
                // Each counter defaults to -1 when its key is absent, so a missing key fails the
                // check below instead of passing as zero. The envelope sizes default to 0 and are
                // not checked. Counts are rounded, so 3.4 reads as 3.
                var placedCount = (int)Math.Round(ReadJsonNumber691(json, "placedCount", -1));
                var unplacedCount = (int)Math.Round(ReadJsonNumber691(json, "unplacedCount", -1));
                var finalInvalidPairs = (int)Math.Round(ReadJsonNumber691(json, "finalInvalidPairs", -1));
                var finalBufferViolations = (int)Math.Round(ReadJsonNumber691(json, "finalBufferViolations", -1));
                envelopeWidthMm = ReadJsonNumber691(json, "envelopeWidthMm", 0);
                envelopeHeightMm = ReadJsonNumber691(json, "envelopeHeightMm", 0);

                // Promotion needs every piece placed, with zero unplaced pieces, invalid pairs and
                // buffer violations. For example, placedCount 12 for 12 pieces with
                // finalBufferViolations 1 is rejected.
                if (placedCount != pieces.Count || unplacedCount != 0 || finalInvalidPairs != 0 || finalBufferViolations != 0)
                {
                    problem = $"json-non-promuovibile: placed={placedCount}/{pieces.Count}, unplaced={unplacedCount}, invalid={finalInvalidPairs}, buffer={finalBufferViolations}";
                    return false;
                }

                // Builds a case-insensitive name lookup. A null name becomes the empty key, and
                // when names repeat only the first piece is kept, so two same-named pieces share
                // one entry.
                var pieceByName = pieces
                    .Where(p => p != null)
                    .GroupBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // Only valid variants are grouped per piece. A piece whose variants are all
                // invalid gets no entry and later fails with variante-preparata-mancante.
                var variantsByPiece = preparedVariants
                    .Where(v => v != null && v.IsValid)
                    .GroupBy(v => v.Piece)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Matches one placement object whose keys appear in exactly this order: order, id,
                // name, rotationDeg, x, y, then optionally offsetX and offsetY together. Strings
                // may contain backslash escapes. Numbers accept a dot or comma decimal separator
                // but no exponent. Objects with other keys in between are not matched, which
                // lowers the entry count.
                var entryRegex = new Regex(
                    @"\{\s*""order""\s*:\s*(?<order>\d+)\s*,\s*""id""\s*:\s*""(?<id>[^""\\]*(?:\\.[^""\\]*)*)""\s*,\s*""name""\s*:\s*""(?<name>[^""\\]*(?:\\.[^""\\]*)*)""\s*,\s*""rotationDeg""\s*:\s*(?<rot>-?\d+(?:[\.,]\d+)?)\s*,\s*""x""\s*:\s*(?<x>-?\d+(?:[\.,]\d+)?)\s*,\s*""y""\s*:\s*(?<y>-?\d+(?:[\.,]\d+)?)(?:\s*,\s*""offsetX""\s*:\s*(?<ox>-?\d+(?:[\.,]\d+)?)\s*,\s*""offsetY""\s*:\s*(?<oy>-?\d+(?:[\.,]\d+)?))?",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                // Entries are sorted by their order value. An order too large for int makes
                // int.Parse throw, which lands in the catch.
                var entries = entryRegex.Matches(json)
                    .Cast<Match>()
                    .OrderBy(m => int.Parse(m.Groups["order"].Value, CultureInfo.InvariantCulture))
                    .ToList();

                // The match count must equal the piece count, which catches entries the regex
                // skipped.
                if (entries.Count != pieces.Count)
                {
                    problem = $"numero-placement-json-non-coerente: {entries.Count}/{pieces.Count}";
                    return false;
                }

                foreach (var m in entries)
                {
                    // The id is looked up first and the name second. Both lookups go through
                    // pieceByName, so an id only helps when it equals a piece name.
                    var id = JsonUnescape691(m.Groups["id"].Value);
                    var name = JsonUnescape691(m.Groups["name"].Value);
                    IsoPiece? piece = null;
                    if (!string.IsNullOrWhiteSpace(id))
                        pieceByName.TryGetValue(id, out piece);
                    if (piece == null && !string.IsNullOrWhiteSpace(name))
                        pieceByName.TryGetValue(name, out piece);
                    if (piece == null)
                    {
                        problem = "pezzo-json-non-trovato:" + id + "/" + name;
                        return false;
                    }

                    // A NaN fallback turns any unparsable number into a rejection at the
                    // finiteness check.
                    var rotation = ParseDoubleInvariant691(m.Groups["rot"].Value, double.NaN);
                    var x = ParseDoubleInvariant691(m.Groups["x"].Value, double.NaN);
                    var y = ParseDoubleInvariant691(m.Groups["y"].Value, double.NaN);
                    if (!IsFinite658(rotation) || !IsFinite658(x) || !IsFinite658(y))
                    {
                        problem = "coordinate-json-non-finite:" + id;
                        return false;
                    }

                    if (!variantsByPiece.TryGetValue(piece, out var variants))
                    {
                        problem = "variante-preparata-mancante:" + (piece.Name ?? id);
                        return false;
                    }

                    // Picks the variant whose normalized rotation lies within 0.01 degrees of the
                    // JSON rotation, measured the short way round the circle. For example, a
                    // variant at 359.995 and a JSON value of 0 differ by 359.995 raw, which
                    // reduces to 0.005, so they match.
                    var variant = variants
                        .Select(v => new { v, d = Math.Abs(NormalizeRotation(v.RotationDeg) - NormalizeRotation(rotation)) })
                        .Select(t => new { t.v, d = Math.Min(t.d, 360.0 - t.d) })
                        .Where(t => t.d <= 0.01)
                        .OrderBy(t => t.d)
                        .Select(t => t.v)
                        .FirstOrDefault();
                    if (variant == null)
                    {
                        problem = "variante-rotazione-mancante:" + (piece.Name ?? id) + ":" + rotation.ToString("0.###", CultureInfo.InvariantCulture);
                        return false;
                    }

                    // Offsets written in the JSON win. Otherwise the offset moves the collision
                    // bounds' top-left corner onto x,y. For example, x 100 with
                    // CollisionBounds.Left 12.5 gives OffsetX 87.5. Empty bounds count as 0, so x
                    // becomes the offset directly.
                    var jsonOffsetX = m.Groups["ox"].Success ? ParseDoubleInvariant691(m.Groups["ox"].Value, double.NaN) : double.NaN;
                    var jsonOffsetY = m.Groups["oy"].Success ? ParseDoubleInvariant691(m.Groups["oy"].Value, double.NaN) : double.NaN;
                    var offsetX = IsFinite658(jsonOffsetX)
                        ? jsonOffsetX
                        : x - (variant.CollisionBounds.IsEmpty ? 0 : variant.CollisionBounds.Left);
                    var offsetY = IsFinite658(jsonOffsetY)
                        ? jsonOffsetY
                        : y - (variant.CollisionBounds.IsEmpty ? 0 : variant.CollisionBounds.Top);

                    // Stores the variant's own rotation rather than the JSON value, so the
                    // placement matches the prepared geometry. A later entry for the same piece
                    // overwrites the earlier one.
                    placements[piece] = new ExperimentalPiecePlacement
                    {
                        OffsetX = offsetX,
                        OffsetY = offsetY,
                        RotationDeg = variant.RotationDeg
                    };
                }

                // Overwrites from repeated pieces show up here as fewer placements than pieces.
                // The dictionary is cleared so a caller never receives a partial result.
                if (placements.Count != pieces.Count)
                {
                    problem = $"placement-univoci-non-coerenti: {placements.Count}/{pieces.Count}";
                    placements.Clear();
                    return false;
                }

                problem = "ok";
                return true;
            }
            catch (Exception ex)
            {
                placements.Clear();
                envelopeWidthMm = 0;
                envelopeHeightMm = 0;
                // The exception type name and message become the problem text.
                problem = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the first numeric value for the key found anywhere in the text, at any depth,
        /// matched case-insensitively. A missing key or a non-numeric value gives the fallback. For
        /// an exponent form such as 1e5, only the leading 1 is read.
        /// </summary>
        private static double ReadJsonNumber691(string json, string propertyName, double fallback)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(propertyName))
                return fallback;
            var match = Regex.Match(
                json,
                "\\\"" + Regex.Escape(propertyName) + "\\\"\\s*:\\s*(?<v>-?\\d+(?:[\\.,]\\d+)?)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
                return fallback;
            return ParseDoubleInvariant691(match.Groups["v"].Value, fallback);
        }

        private static double ParseDoubleInvariant691(string value, double fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            // Commas become dots, so "3,5" parses as 3.5. A grouped value such as "1,234.5"
            // becomes "1.234.5", fails to parse and returns the fallback.
            var normalized = value.Trim().Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : fallback;
        }

        private static string JsonUnescape691(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // Undoes only quote and backslash escapes, with quotes handled first. Escaped CR and
            // LF become spaces, and other escapes stay as written.
            return value
                .Replace("\\\"", "\"")
                .Replace("\\\\", "\\")
                .Replace("\\r", " ")
                .Replace("\\n", " ");
        }

        /// <summary>
        /// Custom angles win when any are given: each is normalized, duplicates are dropped and the
        /// rest sorted, so {-90, 270, 0} becomes {0, 270}. Otherwise RotationModeDegrees picks a
        /// fixed set, and any unknown mode is treated like 180.
        /// </summary>
        private static IReadOnlyList<double> BuildAllowedRotations(ExperimentalNestingOptions options)
        {
            if (options.AllowedRotationDegrees != null && options.AllowedRotationDegrees.Count > 0)
            {
                var custom = options.AllowedRotationDegrees
                    .Select(NormalizeRotation)
                    .Distinct()
                    .OrderBy(v => v)
                    .ToList();
                if (custom.Count > 0)
                    return custom;
            }

            return options.RotationModeDegrees switch
            {
                0 => new[] { 0.0 },
                90 => new[] { 0.0, 90.0, 180.0, 270.0 },
                180 => new[] { 0.0, 180.0 },
                _ => new[] { 0.0, 180.0 }
            };
        }

        private static double NormalizeRotation(double value)
        {
            // C# % keeps the sign of the dividend, so -90 stays -90 here and is shifted to 270. A
            // result within 1e-6 of 360 collapses to 0; for example, -1e-9 becomes 359.999999999
            // and returns 0. NaN and infinity come back as NaN.
            var normalized = value % 360.0;
            if (normalized < 0.0)
                normalized += 360.0;
            return Math.Abs(normalized - 360.0) < 0.000001 ? 0.0 : normalized;
        }

        #region PATCH 653 FAST PHYSICAL NESTING CORE

        /// <summary>
        /// Copies each placement into a new object, skipping null entries and entries without a
        /// piece. The Piece reference itself is shared with the source.
        /// </summary>
        private static List<ExperimentalKernelPlacement> CloneKernelPlacements653(IReadOnlyList<ExperimentalKernelPlacement> source)
            => source
                .Where(p => p != null && p.Piece != null)
                .Select(p => new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                })
                .ToList();



        /// <summary>
        /// Yields 0, then negative and positive offsets that double from magnitude up to 16 times
        /// it, eleven values in all. For example, magnitude 0.5 gives 0, -0.5, 0.5, -1, 1, -2, 2,
        /// -4, 4, -8, 8.
        /// </summary>
        private static IEnumerable<double> EnumerateCenteredSearchSteps653(double magnitude)
        {
            yield return 0.0;
            yield return -magnitude;
            yield return magnitude;
            yield return -magnitude * 2.0;
            yield return magnitude * 2.0;
            yield return -magnitude * 4.0;
            yield return magnitude * 4.0;
            yield return -magnitude * 8.0;
            yield return magnitude * 8.0;
            yield return -magnitude * 16.0;
            yield return magnitude * 16.0;
        }

        /// <summary>
        /// Width of the shared x range of two rectangles, or 0 when they are apart or only touch.
        /// For example, [0,10] and [7,20] give 3.
        /// </summary>
        private static double ComputeHorizontalOverlap654(Rect a, Rect b)
        {
            var left = Math.Max(a.Left, b.Left);
            var right = Math.Min(a.Right, b.Right);
            return Math.Max(0.0, right - left);
        }

        /// <summary>
        /// Prefers KernelBounds and falls back to Bounds when the kernel rectangle is empty.
        /// </summary>
        private static Rect GetCoreGeometryBounds651(PolygonNesting.PreparedPolygon variant)
        {
            if (!variant.KernelBounds.IsEmpty)
                return variant.KernelBounds;
            return variant.Bounds;
        }

        /// <summary>
        /// Height of the shared y range, clamped at 0 in the same way as the horizontal case.
        /// </summary>
        private static double ComputeVerticalOverlap654(Rect a, Rect b)
        {
            var top = Math.Max(a.Top, b.Top);
            var bottom = Math.Min(a.Bottom, b.Bottom);
            return Math.Max(0.0, bottom - top);
        }

        /// <summary>
        /// Measures along x only and gives the same result as ComputeHorizontalOverlap654.
        /// </summary>
        private static double ComputeOneDimensionalOverlap654(Rect a, Rect b)
        {
            var left = Math.Max(a.Left, b.Left);
            var right = Math.Min(a.Right, b.Right);
            return Math.Max(0.0, right - left);
        }

        private static bool ShouldStopAtSearchStep654(int stepIndex)
        {
            return false;
        }

        /// <summary>
        /// Scales to tenths, rounds with Math.Round's default to-even mode, and scales back, so
        /// 0.25 gives 0.2. The product can carry binary error, for example 0.30000000000000004.
        /// </summary>
        private static double SnapToTenthMm654(double value)
        {
            return Math.Round(value / 0.1) * 0.1;
        }

        /// <summary>
        /// More placed pieces wins first. On a tie, a candidate with a positive used length wins
        /// only if the current one has none or the candidate is shorter by more than 0.001 mm; for
        /// example, 1200.0005 against 1200.0 keeps the current one.
        /// </summary>
        private static bool ShouldPreferCandidatePlacement654(PolygonNesting.NfpCoreV2ControlledPlacementSummary candidate, PolygonNesting.NfpCoreV2ControlledPlacementSummary current)
        {
            if (candidate.PlacedPieces != current.PlacedPieces)
                return candidate.PlacedPieces > current.PlacedPieces;
            if (candidate.UsedLengthMm <= 0)
                return false;
            return current.UsedLengthMm <= 0 || candidate.UsedLengthMm < current.UsedLengthMm - 0.001;
        }

        /// <summary>
        /// Same rounding as SnapToTenthMm654.
        /// </summary>
        private static double SnapToTenthMm655(double value)
        {
            return Math.Round(value / 0.1) * 0.1;
        }

        /// <summary>
        /// Stores the value as a whole number of tenths so the set compares exact integers; 12.34
        /// becomes 123. NaN and infinities are ignored.
        /// </summary>
        private static void AddSnappedCandidate655(SortedSet<long> set, double value)
        {
            if (!double.IsFinite(value))
                return;
            set.Add((long)Math.Round(value / 0.1));
        }

        private static bool IsReliableBestPartialStructuralMode654(PolygonNesting.NfpCoreV2ControlledPlacementSummary placement)
        {
            // Matches each structural mode by an exact, case-sensitive prefix or substring. A null
            // mode is treated as empty and therefore rejected.
            var mode = placement.StructuralOrderMode ?? string.Empty;
            return mode.StartsWith("resume-best-partial+deterministic-", StringComparison.Ordinal) ||
                   mode.StartsWith("resume-best-partial+legacy-skyline+right-suffix-", StringComparison.Ordinal) ||
                   mode.IndexOf("deadline-append-completion", StringComparison.Ordinal) >= 0 ||
                   mode.IndexOf("safe-safe-append", StringComparison.Ordinal) >= 0 ||
                   mode.IndexOf("safe-deadline-append", StringComparison.Ordinal) >= 0;
        }

        private static bool IsCompleteControlledCandidate654(PolygonNesting.NfpCoreV2ControlledPlacementSummary candidate, int requestedPieces)
        {
            // Complete means the reported count and the placement list size both equal the
            // request, there are no invalid pairs, and the problem text is blank.
            return candidate.PlacedPieces == requestedPieces &&
                   candidate.Placements.Count == requestedPieces &&
                   candidate.InvalidPairs == 0 &&
                   string.IsNullOrWhiteSpace(candidate.Problem);
        }

        private static bool TryParseCollisionDepthMm654(string reason, out double depthMm)
        {
            // Reads the number between the first d= and the following " mm", so "OVERLAP d=0,42
            // mm" gives 0.42. A missing marker or empty number returns false. reason must not be
            // null, because IndexOf is called on it directly.
            depthMm = double.NaN;
            var marker = "d=";
            var index = reason.IndexOf(marker, StringComparison.Ordinal);
            if (index < 0)
                return false;
            index += marker.Length;
            var end = reason.IndexOf(" mm", index, StringComparison.Ordinal);
            if (end <= index)
                return false;
            return double.TryParse(reason.Substring(index, end - index).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out depthMm);
        }

        private static bool IsActionableMicroTrueZeroResidual656(ExperimentalKernelValidationResult validation, out double collisionDepthMm, out string overlapClass)
        {
            collisionDepthMm = double.NaN;
            overlapClass = string.Empty;
            // Accepts only pair results whose reason mentions OVERLAP and trueZero=True and
            // carries a depth from 0 to 0.750001 mm.
            if (!string.Equals(validation.Kind, "pair", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(validation.Reason) ||
                validation.Reason.IndexOf("OVERLAP", StringComparison.OrdinalIgnoreCase) < 0 ||
                validation.Reason.IndexOf("trueZero=True", StringComparison.OrdinalIgnoreCase) < 0 ||
                !TryParseCollisionDepthMm654(validation.Reason, out collisionDepthMm) ||
                !double.IsFinite(collisionDepthMm) ||
                collisionDepthMm < 0 ||
                collisionDepthMm > 0.750001)
                return false;
            // The class comes from the most specific marker found, tested in this order.
            if (validation.Reason.IndexOf("FINAL-HARD-AREA-OVERLAP", StringComparison.OrdinalIgnoreCase) >= 0)
                overlapClass = "FINAL-HARD-AREA-OVERLAP";
            else if (validation.Reason.IndexOf("HARD-NESTING-OVERLAP", StringComparison.OrdinalIgnoreCase) >= 0)
                overlapClass = "HARD-NESTING-OVERLAP";
            else
                overlapClass = "TRUE-ZERO-OVERLAP";
            return true;
        }

        /// <summary>
        /// Rounds to 3 decimals before removing duplicates, so 1.0004 and 1.0001 merge into 1.0.
        /// Then keeps the smallest values, up to take of them.
        /// </summary>
        private static List<double> BuildProjectionValueList655(IEnumerable<double> values, int take)
            => values
                .Where(v => double.IsFinite(v))
                .Select(v => Math.Round(v, 3))
                .Distinct()
                .OrderBy(v => v)
                .Take(take)
                .ToList();

        private static List<double> BuildFocusedProjectionValues656(IEnumerable<double> values, int take, double focus)
        {
            // Negatives are clamped to 0 after rounding, so several negative inputs merge into a
            // single 0.
            var ordered = values
                .Where(v => double.IsFinite(v))
                .Select(v => Math.Max(0.0, Math.Round(v, 3)))
                .Distinct()
                .OrderBy(v => v)
                .ToList();
            if (ordered.Count <= take)
                return ordered;
            var selected = new List<double>();
            // Combines the lowest values, the values nearest focus and the highest values, then
            // removes duplicates, sorts and trims to take. For example, take 10 gives 2 lowest, 6
            // nearest and 2 highest. Overlaps between these groups can leave fewer than 10 values.
            selected.AddRange(ordered.Take(Math.Max(2, take / 5)));
            selected.AddRange(ordered.OrderBy(v => Math.Abs(v - focus)).Take(Math.Max(4, take * 3 / 5)));
            selected.AddRange(ordered.Skip(Math.Max(0, ordered.Count - Math.Max(2, take / 5))));
            return selected.Distinct().OrderBy(v => v).Take(take).ToList();
        }

        private static ExperimentalKernelPlacement PlaceFastPhysicalVariant656(FastPhysical653Variant variant, double desiredLeft, double desiredTop)
        {
            // The offsets move RawBounds' top-left corner onto the requested point. For example,
            // RawBounds.Left 5 with desiredLeft 20 gives OffsetX 15.
            return new ExperimentalKernelPlacement
            {
                Piece = variant.Piece,
                RotationDeg = variant.RotationDeg,
                OffsetX = desiredLeft - variant.RawBounds.Left,
                OffsetY = desiredTop - variant.RawBounds.Top
            };
        }

        private static ExperimentalKernelPlacement PlaceVariant651(FastPhysical653Variant variant, double desiredLeft, double desiredTop)
        {
            // Same computation as PlaceFastPhysicalVariant656.
            return new ExperimentalKernelPlacement
            {
                Piece = variant.Piece,
                RotationDeg = variant.RotationDeg,
                OffsetX = desiredLeft - variant.RawBounds.Left,
                OffsetY = desiredTop - variant.RawBounds.Top
            };
        }

        private static ExperimentalKernelPlacement PlaceVariant656(FastPhysical653Variant variant, double desiredLeft, double desiredTop)
        {
            // Same computation as PlaceFastPhysicalVariant656.
            return new ExperimentalKernelPlacement
            {
                Piece = variant.Piece,
                RotationDeg = variant.RotationDeg,
                OffsetX = desiredLeft - variant.RawBounds.Left,
                OffsetY = desiredTop - variant.RawBounds.Top
            };
        }

        #endregion
    }
}
