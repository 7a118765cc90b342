/*
 * Infers a millimetres-per-unit scale from a drawing's text. It returns the scale, whether a
 * marker was found, and a label naming that marker. DetectFile reads the whole file and passes the
 * text to DetectText, which tries markers in a fixed priority order and stops at the first hit.
 * Any failure gives 1.0 with Found false.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace PriveVia.Services;

public static class ImportScaleDetector
{
    /// <summary>
    /// Captures digits with an optional '.' or ',' decimal part. For example, "scala = 0,5"
    /// captures "0,5".
    /// </summary>
    private const string ExplicitScalePattern = @"(?:SCALE|SCALA)\s*=\s*([0-9]+(?:[\.,][0-9]+)?)";

    public static (double Scale, bool Found, string SourceText) DetectFile(string path)
    {
        try
        {
            return DetectText(File.ReadAllText(path));
        }
        catch
        {
            // A read failure gives the same default as text that has no marker.
            return (1.0, false, "default");
        }
    }

    public static (double Scale, bool Found, string SourceText) DetectText(string text)
    {
        try
        {
            // A cheap substring test runs first, so the regex only runs when the text could
            // contain a match.
            if (text.Contains("SCAL", StringComparison.OrdinalIgnoreCase))
            {
                var match = Regex.Match(
                    text,
                    ExplicitScalePattern,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                if (match.Success)
                {
                    // The comma becomes a point so the invariant-culture parse reads "0,5" as 0.5.
                    var rawScale = match.Groups[1].Value.Replace(",", ".");
                    return (double.Parse(rawScale, CultureInfo.InvariantCulture), true, "SCALE/SCALA");
                }
            }

            // The order decides ties: an explicit scale wins, then G71, G70, MM and INCH. For
            // example, text holding both G71 and INCH yields 0.1.
            if (text.Contains("G71", StringComparison.OrdinalIgnoreCase))
                return (0.1, true, "G71 - coordinate in decimi di mm");

            if (text.Contains("G70", StringComparison.OrdinalIgnoreCase))
                return (25.4, true, "G70 pollici");

            // Word boundaries stop "MM" inside a longer word such as "COMMAND" from matching.
            if (Regex.IsMatch(text, @"\bMM\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return (1.0, true, "MM");

            if (text.Contains("INCH", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("INCHES", StringComparison.OrdinalIgnoreCase))
            {
                return (25.4, true, "INCH");
            }
        }
        catch
        {
            // keep sensible fallback values
        }

        return (1.0, false, "default");
    }
}
