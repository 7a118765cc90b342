using System.Globalization;
using System.IO;
using System.Windows;

namespace PriveVia.Services;

/// <summary>
/// Lettore HPGL/PLT del programma: legge i comandi del file (IN, SP, PU, PD, PA, PR, LT, CI, LB, DI, SI, DT, CO),
/// trasforma ogni tratto a penna abbassata in un path grezzo in millimetri, i cerchi CI in path generati
/// e le etichette LB in record etichetta. Gli altri comandi vengono solo contati come non gestiti.
/// </summary>
public sealed class HpglExperimentalParser
{
    private const char DefaultLabelTerminator = '\u0003';

    public HpglExperimentalParseResult ParseFile(string path, HpglExperimentalImportOptions options, AppSettings? settings)
    {
        // A null options argument falls back to the default options.
        if (options == null) options = new HpglExperimentalImportOptions();

        var commands = ReadCommands(File.ReadAllText(path));
        var result = new HpglExperimentalParseResult { SourceName = path, CommandCount = commands.Count };
        // The scale must be fixed before parsing, because ToMm captures it for every point.
        ResolveScale(commands, options, settings, result);

        double scale = result.ScaleMmPerUnit;
        // The same sign is also applied to label angles, so text stays aligned with the mirrored
        // geometry.
        double ySign = options.ReverseYAxis ? -1.0 : 1.0;
        double x = 0, y = 0;
        bool penDown = false, relative = false;
        int pen = 0;
        string lineType = string.Empty;
        double labelAngle = 0, labelSizeX = 0, labelSizeY = 0;
        var run = new List<Point>();

        // At 0.025 mm/unit, (400, 800) becomes (10, 20) mm, or (10, -20) with the Y axis reversed.
        Point ToMm(double ux, double uy) => new(ux * scale, uy * scale * ySign);

        // A run with fewer than two points is dropped, so a PD with no movement produces no path.
        void FlushRun()
        {
            if (run.Count >= 2)
            {
                var raw = new HpglExperimentalRawPath { Pen = pen, Role = options.GetRoleFromPen(pen), LineType1016M = lineType };
                raw.Points.AddRange(run);
                result.Paths.Add(raw);
                result.PensUsed.Add(pen);
            }
            run.Clear();
        }

        void DrawTo(double tx, double ty)
        {
            // The first segment starts at the pen's position before the move.
            if (run.Count == 0) run.Add(ToMm(x, y));
            run.Add(ToMm(tx, ty));
        }

        foreach (var (name, args) in commands)
        {
            switch (name)
            {
                case "IN":
                    // The selected pen survives IN, and only position, modes, line type and label
                    // settings are reset.
                    FlushRun();
                    x = y = 0;
                    penDown = relative = false;
                    lineType = string.Empty;
                    labelAngle = labelSizeX = labelSizeY = 0;
                    break;
                case "SP":
                    // Flushing here keeps each path to a single pen.
                    FlushRun();
                    var penArgs = ParseNumbers(args);
                    pen = penArgs.Count > 0 ? (int)penArgs[0] : 0;
                    break;
                case "PU":
                case "PD":
                case "PA":
                case "PR":
                    // PA and PR only switch the coordinate mode. All four commands move through
                    // their coordinate pairs, and an odd trailing value is ignored.
                    if (name == "PU") { FlushRun(); penDown = false; }
                    else if (name == "PD") penDown = true;
                    else relative = name == "PR";
                    var coords = ParseNumbers(args);
                    for (int i = 0; i + 1 < coords.Count; i += 2)
                    {
                        // Relative moves add to the last position: from (100, 50), PR10,-5 reaches
                        // (110, 45).
                        double tx = relative ? x + coords[i] : coords[i];
                        double ty = relative ? y + coords[i + 1] : coords[i + 1];
                        if (penDown) DrawTo(tx, ty);
                        x = tx;
                        y = ty;
                    }
                    break;
                case "LT":
                    string newLineType = args.Trim();
                    // Repeating the same LT keeps the path joined. Only a change of line type
                    // splits it.
                    if (!string.Equals(newLineType, lineType, StringComparison.Ordinal)) FlushRun();
                    lineType = newLineType;
                    break;
                case "CI":
                    FlushRun();
                    var circleArgs = ParseNumbers(args);
                    // The circle is drawn at the current position whether the pen is up or down. A
                    // zero radius is skipped, a negative radius is treated as positive, and the
                    // position does not change.
                    if (circleArgs.Count > 0 && Math.Abs(circleArgs[0]) * scale > 0)
                    {
                        result.Paths.Add(BuildCircle(ToMm(x, y), Math.Abs(circleArgs[0]) * scale, pen, lineType, options));
                        result.PensUsed.Add(pen);
                    }
                    break;
                case "DI":
                    var direction = ParseNumbers(args);
                    // DI run,rise gives an angle in degrees, so DI0,1 gives 90. A (0,0) vector or
                    // missing values give 0.
                    labelAngle = direction.Count >= 2 && (direction[0] != 0 || direction[1] != 0)
                        ? Math.Atan2(direction[1], direction[0]) * 180.0 / Math.PI
                        : 0;
                    break;
                case "SI":
                    var size = ParseNumbers(args);
                    // SI sizes are in centimetres and are not scaled by the plot scale: SI0.2,0.3
                    // gives 2 and 3 mm. Fewer than two values set both sizes to 0.
                    labelSizeX = size.Count >= 2 ? size[0] * 10.0 : 0;
                    labelSizeY = size.Count >= 2 ? size[1] * 10.0 : 0;
                    break;
                case "LB":
                    // A label does not move the current position.
                    FlushRun();
                    result.Labels.Add(new HpglExperimentalLabelRecord
                    {
                        Text = args,
                        Position = ToMm(x, y),
                        AngleDeg = labelAngle * ySign,
                        SizeX = labelSizeX,
                        SizeY = labelSizeY
                    });
                    result.PensUsed.Add(pen);
                    break;
                case "DT":
                // DT has already been applied while reading commands, and CO is read only by
                // ResolveScale.
                case "CO":
                    break;
                default:
                    result.UnsupportedCommands.Add(name);
                    break;
            }
        }

        FlushRun();
        return result;
    }

    private static HpglExperimentalRawPath BuildCircle(Point center, double radiusMm, int pen, string lineType, HpglExperimentalImportOptions options)
    {
        var circle = new HpglExperimentalRawPath { Pen = pen, Role = options.GetRoleFromPen(pen), LineType1016M = lineType, IsGeneratedFromCircle = true };
        // For radius 5 mm at a 1 mm step, ceil(31.42) gives 32 points. For radius 2, ceil(12.57)
        // gives 13, which is rounded up to 16 below.
        int steps = Math.Max(8, (int)Math.Ceiling(2.0 * Math.PI * radiusMm / Math.Max(0.001, options.CurveStepMm)));
        steps = (steps + 3) / 4 * 4; // multiplo di 4 da 0°: i quattro punti estremi stanno sul cerchio, il foro misura il diametro giusto
        for (int i = 0; i < steps; i++)
        {
            double a = 2.0 * Math.PI * i / steps;
            circle.Points.Add(new Point(center.X + radiusMm * Math.Cos(a), center.Y + radiusMm * Math.Sin(a)));
        }
        // The repeated first point closes the ring exactly.
        circle.Points.Add(circle.Points[0]);
        return circle;
    }

    // Auto: vale la scala scritta dall'export PLT del programma (CO "... SCALE_MM_PER_UNIT=..."), altrimenti quella delle opzioni.
    private static void ResolveScale(
        List<(string Name, string Args)> commands,
        HpglExperimentalImportOptions options,
        AppSettings? settings,
        HpglExperimentalParseResult result)
    {
        double requested = options.ResolveScaleMmPerUnit(settings);
        result.RequestedScaleMode = options.ScaleMode;
        result.RequestedScaleMmPerUnit = requested;
        result.ScaleMmPerUnit = requested;
        result.ScaleSource = options.ScaleMode;

        const string key = "SCALE_MM_PER_UNIT=";
        foreach (var (name, args) in commands)
        {
            // Only the first CO carrying the key counts, even when its value is invalid. The key
            // is matched case-insensitively.
            int at = name == "CO" ? args.IndexOf(key, StringComparison.OrdinalIgnoreCase) : -1;
            if (at < 0) continue;

            // The value ends at whitespace or a quote, so "SCALE_MM_PER_UNIT=0.025 x" yields
            // "0.025".
            string raw = new string(args.Substring(at + key.Length).TakeWhile(c => !char.IsWhiteSpace(c) && c != '"').ToArray());
            result.HeaderMetadataSource = "CO:SCALE_MM_PER_UNIT";
            result.HeaderScaleRawValue = raw;
            // The value must parse in the invariant culture, be finite and be positive, so "0" and
            // "NaN" are rejected.
            bool valid = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double headerScale)
                && double.IsFinite(headerScale) && headerScale > 0;
            result.HeaderMetadataStatus = valid ? "valido" : "non-valido";
            if (valid) result.HeaderScaleMmPerUnit = headerScale;
            break;
        }

        // Modes other than Auto keep the requested scale, although the header details are still
        // recorded.
        if (!string.Equals(options.ScaleMode, "Auto", StringComparison.OrdinalIgnoreCase))
            return;

        if (result.HeaderScaleMmPerUnit.HasValue)
        {
            result.ScaleMmPerUnit = result.HeaderScaleMmPerUnit.Value;
            result.ScaleSource = "header-meltelor";
        }
        else
        {
            // An empty status means no CO contained the key.
            result.ScaleFallbackReason = string.IsNullOrEmpty(result.HeaderMetadataStatus) ? "header-assente" : "header-non-valido";
        }
    }

    /// <summary>Divide il testo nei comandi HPGL (mnemonico di due lettere e parametri); LB legge fino al terminatore DT, CO il testo tra virgolette.</summary>
    private static List<(string Name, string Args)> ReadCommands(string text)
    {
        var commands = new List<(string, string)>();
        char terminator = DefaultLabelTerminator;
        int i = 0;
        while (i < text.Length)
        {
            // Separators, semicolons and stray characters are skipped until a two-letter mnemonic
            // begins.
            if (i + 1 >= text.Length || !char.IsAsciiLetter(text[i]) || !char.IsAsciiLetter(text[i + 1]))
            {
                i++;
                continue;
            }

            string name = text.Substring(i, 2).ToUpperInvariant();
            i += 2;
            int start = i;
            // The label text runs up to the terminator, which is then consumed, so semicolons and
            // letters belong to the text. Without a terminator, the label takes the rest of the
            // file.
            if (name == "LB")
            {
                while (i < text.Length && text[i] != terminator) i++;
                commands.Add((name, text.Substring(start, i - start)));
                i++;
            }
            else if (name == "DT")
            {
                // The first character after DT becomes the terminator for the LB commands that
                // follow. A ';' or the end of the text restores the default.
                terminator = i < text.Length && text[i] != ';' ? text[i++] : DefaultLabelTerminator;
                while (i < text.Length && text[i] != ';' && !char.IsAsciiLetter(text[i])) i++;
                commands.Add((name, string.Empty));
            }
            else if (name == "CO")
            {
                // The quoted text is used only when nothing but whitespace precedes the opening
                // quote. Otherwise the arguments run to the next ';' or to the end of the text.
                int open = text.IndexOf('"', i);
                int close = open < 0 ? -1 : text.IndexOf('"', open + 1);
                if (close < 0 || !string.IsNullOrWhiteSpace(text.Substring(i, open - i)))
                    close = text.IndexOf(';', i) < 0 ? text.Length : text.IndexOf(';', i);
                else
                    start = open + 1;
                commands.Add((name, text.Substring(start, close - start)));
                i = close + 1;
            }
            else
            {
                while (i < text.Length && (char.IsAsciiDigit(text[i]) || "+-., \t\r\n".IndexOf(text[i]) >= 0)) i++;
                commands.Add((name, text.Substring(start, i - start)));
            }
        }

        return commands;
    }

    private static List<double> ParseNumbers(string args)
    {
        var values = new List<double>();
        // Tokens that do not parse are dropped, which shifts the positions of later values:
        // "10,x,20" gives [10, 20].
        foreach (string part in args.Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                values.Add(value);
        }

        return values;
    }
}
