/*
 * Reads a ready flag from the engine's status file, picks a process timeout, and formats values
 * for output, all for the DeepNest bridge class. JSON values are found with regular expressions
 * rather than a parser, so each lookup returns the first matching key anywhere in the text,
 * including inside nested objects. ExtractJsonValueRaw711E returns raw tokens, which
 * IsJsonTrue711E, JsonBoolYesNo and CleanJsonRaw711E then interpret. The quoting, Safe and Compact
 * helpers shape strings for output, and two small types hold points and piece bounds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PriveVia.Services
{
    internal static partial class DeepNestCoreRunnerBridge696
    {
        // ============================================================
        // PATCH 711E - HEADLESS STATUS READY KEY FIX
        // Lee deepnest-headless-status_PATCH752.json de la carpeta del motor,
        // cuya clave correcta es resultReady=true (o ready=true).

        private static bool TryReadHeadlessResultReady715(string coreFolder, bool fallbackWhenStatusMissing)
        {
            // Any exception while checking or reading the file, such as an IO or access error,
            // also returns the caller's fallback instead of propagating.
            try
            {
                if (string.IsNullOrWhiteSpace(coreFolder) || !Directory.Exists(coreFolder))
                    return fallbackWhenStatusMissing;

                string statusPath = Path.Combine(coreFolder, "deepnest-headless-status_PATCH752.json");
                // Only a missing folder or missing file maps to the fallback; a file that exists
                // but has neither key set to a true value returns false.
                if (!File.Exists(statusPath))
                    return fallbackWhenStatusMissing;

                string raw = File.ReadAllText(statusPath, Encoding.UTF8);
                string resultReady = ExtractJsonValueRaw711E(raw, "resultReady");
                // The pattern needs a quote right before the key, so "ready" cannot match inside
                // "resultReady"; either key being true is enough.
                string ready = ExtractJsonValueRaw711E(raw, "ready");

                return IsJsonTrue711E(resultReady) || IsJsonTrue711E(ready);
            }
            catch
            {
                return fallbackWhenStatusMissing;
            }
        }
        /// <summary>
        /// Turns the remaining run budget into a timeout in milliseconds that always falls between
        /// 5000 and 7200000.
        /// </summary>
        private static int BuildTimeoutMs(double remainingBudgetSeconds)
        {
            // A numeric environment override wins when it is at least 5000; smaller or unparsable
            // values fall through to the budget rule, and large ones are capped, so 10000000
            // becomes 7200000.
            if (int.TryParse(Environment.GetEnvironmentVariable("MELTELOR_DEEPNEST_CORE_TIMEOUT_MS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int explicitMs) && explicitMs >= 5000)
            {
                return Math.Min(7200000, explicitMs);
            }

            if (remainingBudgetSeconds <= 0 || double.IsNaN(remainingBudgetSeconds) || double.IsInfinity(remainingBudgetSeconds))
                return 15000;

            // Margin on top of the budget: 60 s gives (60 + 6) * 1000 = 66000 ms, 10 s gives 13000
            // ms, and 1 s gives 4000, which is raised to 5000.
            double extra = remainingBudgetSeconds >= 45 ? 6 : 3;
            return (int)Math.Round(Math.Max(5000, Math.Min(7200000, (remainingBudgetSeconds + extra) * 1000.0)));
        }

        /// <summary>
        /// Takes a raw token, quoted or not, and treats true, si, yes and 1 in any letter case as
        /// true; false, null, empty and every other value give false.
        /// </summary>
        private static bool IsJsonTrue711E(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return false;

            raw = raw.Trim();

            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                raw = Regex.Unescape(raw.Substring(1, raw.Length - 2));

            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "si", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the unescaped content of the first string-valued property with this name,
        /// matched case-insensitively; numbers, booleans, null or a missing key give an empty
        /// string.
        /// </summary>
        private static string ExtractJsonString(string json, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(propertyName)) return string.Empty;

            Match m = Regex.Match(
                json,
                "\\\"" + Regex.Escape(propertyName) + "\\\"\\s*:\\s*\\\"(?<v>(?:\\\\.|[^\\\"])*)\\\"",
                RegexOptions.IgnoreCase);

            if (!m.Success) return string.Empty;
            return Regex.Unescape(m.Groups["v"].Value);
        }

        /// <summary>
        /// Returns the token exactly as written: true, false, null, an integer or decimal, or a
        /// quoted string that still has its quotes and escapes; objects, arrays and exponent
        /// numbers give an empty string.
        /// </summary>
        private static string ExtractJsonValueRaw711E(string json, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(propertyName)) return string.Empty;

            Match m = Regex.Match(
                json,
                "\\\"" + Regex.Escape(propertyName) + "\\\"\\s*:\\s*(?<v>true|false|null|-?\\d+(?:\\.\\d+)?|\\\"(?:\\\\.|[^\\\"])*\\\")",
                RegexOptions.IgnoreCase);

            if (!m.Success) return string.Empty;
            return m.Groups["v"].Value;
        }

        /// <summary>
        /// Compares the exact raw token, so a quoted "true" or any other input gives "-".
        /// </summary>
        private static string JsonBoolYesNo(string raw)
        {
            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return "si";
            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return "no";
            return "-";
        }

        /// <summary>
        /// Empty or null become "-", quoted strings lose their quotes and escapes, and numbers and
        /// booleans pass through trimmed.
        /// </summary>
        private static string CleanJsonRaw711E(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "null", StringComparison.OrdinalIgnoreCase))
                return "-";

            raw = raw.Trim();

            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                return Regex.Unescape(raw.Substring(1, raw.Length - 2));

            return raw;
        }

        /// <summary>
        /// Only double quotes are escaped; null becomes an empty quoted string.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        // Testo JSON dentro le virgolette (\\, \", controlli); i percorsi Windows restano leggibili.
        private static string JsonEscape785(string value)
        {
            // The relaxed encoder leaves HTML-sensitive characters such as < and & unescaped.
            return JsonEncodedText.Encode(value ?? string.Empty, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).Value;
        }

        private static string JsonQuote884(string value)
        {
            return "\"" + JsonEscape785(value) + "\"";
        }

        /// <summary>
        /// Flattens text into one field: CR and LF become spaces and semicolons become commas;
        /// blank input gives "-".
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "-";
            return value.Replace('\r', ' ').Replace('\n', ' ').Replace(';', ',').Trim();
        }

        private static string Compact(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value)) return "-";
            // Every whitespace run collapses to one space before the cut, so "a \n  b" becomes "a
            // b"; a cut result is max characters plus "...", so "abcdef" with max 3 gives
            // "abc...".
            string s = Regex.Replace(value, "\\s+", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        // ============================================================
        // PATCH 894 - FAST FIRST SVG BRIDGE
        // ============================================================
        private readonly struct FastFirstPoint898
        {
            public FastFirstPoint898(double x, double y) { X = x; Y = y; }
            public double X { get; }
            public double Y { get; }
        }
        private sealed class FastFirstSvgPiece894
        {
            public int Index { get; set; }
            public string PieceId { get; set; } = string.Empty;
            public string SafeId { get; set; } = string.Empty;
            public string PathData { get; set; } = string.Empty;
            public double MinX { get; set; }
            public double MinY { get; set; }
            public double MaxX { get; set; }
            public double MaxY { get; set; }
            /// <summary>
            /// Width and Height clamp to zero, so unset bounds, or bounds where Max is below Min,
            /// give 0 instead of a negative size.
            /// </summary>
            public double Width => Math.Max(0, MaxX - MinX);
            public double Height => Math.Max(0, MaxY - MinY);
        }
    }
}
