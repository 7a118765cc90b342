/*
 * Reads a cutting-plotter style text file, splits it into tokens at every '*', and builds an
 * IsoDocument whose pieces hold contours, pen segments, holes, slit notches and labels. A single
 * pass keeps the current absolute position (cx, cy) and a set of mode flags; each token either
 * switches a flag, starts a new piece, or moves the position and, depending on the flags, adds
 * geometry to the current piece. The two import properties must be set before calling LoadIso,
 * since they change how pen and M31 tokens are read. A piece reaches the document only if it has
 * at least one contour point.
 */
using System;
using System.Globalization;
using System.IO;
using PriveVia.Models;

namespace PriveVia.Core;

public class MelteLorParser
{
    /// <summary>
    /// When true, D1 enters pen mode, where moves with both X and Y become InternalMark segments
    /// instead of contour points; when false, D1 is ignored and D2 only clears the flag.
    /// </summary>
    public bool ImportPenD1D2 { get; set; }
    /// <summary>
    /// When true, an M31 token adds a label at the current position and the next non-empty token
    /// becomes its text; when false, that next token is skipped.
    /// </summary>
    public bool ImportLabelsM31 { get; set; }

    public IsoDocument LoadIso(string path)
    {
        return LoadIso(path, out _);
    }

    /// <summary>
    /// A missing file gives an empty document and an empty sourceText.
    /// </summary>
    public IsoDocument LoadIso(string path, out string sourceText)
    {
        sourceText = string.Empty;
        IsoDocument doc = new IsoDocument();
        if (!File.Exists(path)) return doc;

        sourceText = File.ReadAllText(path);
        string text = sourceText;

        // The first piece is named after the file; a later N token renames it if nothing has been
        // added to it yet.
        IsoPiece cur = CreateImportedPiece(Path.GetFileNameWithoutExtension(path));
        // prevX and prevY keep the position before the latest move, so segments and notches can
        // run from it to the new cx, cy.
        double cx = 0, cy = 0;
        bool isDrawing = false, isDeadMove = false, isSlitPen = false;
        bool isSlitNotch = false;
        bool isDrill = false, drillIsM44 = false;
        IsoLabel pendingLabel = null;
        bool skipNextTextLine = false;
        double prevX = 0, prevY = 0;

        // Using <= lets the text after the last '*' be read as a final token; setting start to
        // Length + 1 ends the loop. For example, "N1*B*X10Y0" yields "N1", "B", "X10Y0".
        int start = 0;
        while (start <= text.Length)
        {
            int starIndex = text.IndexOf('*', start);
            int end = starIndex >= 0 ? starIndex : text.Length;
            int trimmedStart = start;
            int trimmedEnd = end;

            while (trimmedStart < trimmedEnd && char.IsWhiteSpace(text[trimmedStart]))
                trimmedStart++;

            while (trimmedEnd > trimmedStart && char.IsWhiteSpace(text[trimmedEnd - 1]))
                trimmedEnd--;

            start = starIndex >= 0 ? starIndex + 1 : text.Length + 1;

            if (trimmedEnd <= trimmedStart)
                continue;

            ReadOnlySpan<char> rawToken = text.AsSpan(trimmedStart, trimmedEnd - trimmedStart);

            // Label text is taken raw and before any command matching, so its case is kept and
            // text starting with N does not open a new piece.
            if (pendingLabel != null)
            {
                pendingLabel.Text = rawToken.ToString();
                pendingLabel = null;
                continue;
            }

            if (skipNextTextLine)
            {
                skipNextTextLine = false;
                continue;
            }

            string normalizedToken = null;
            // A new string is allocated only when a character changes under uppercasing; otherwise
            // the token stays a slice of the source text.
            if (NeedsUpperInvariant(rawToken))
            {
                normalizedToken = rawToken.ToString().ToUpperInvariant();
            }

            ReadOnlySpan<char> token = normalizedToken == null
                ? rawToken
                : normalizedToken.AsSpan();

            // The previous piece is stored only if it has contour points; an empty piece is
            // renamed, and one holding only segments, notches, holes or labels is replaced without
            // being stored.
            if (token[0] == 'N')
            {
                if (cur.Contour.Count > 0)
                {
                    doc.Pieces.Add(cur);
                    cur = CreateImportedPiece(PersistToken(rawToken, normalizedToken));
                }
                else if (cur.Segments.Count == 0 && cur.Notches.Count == 0 && cur.Holes.Count == 0 && cur.Labels.Count == 0)
                {
                    cur.Name = PersistToken(rawToken, normalizedToken);
                }
                else
                {
                    cur = CreateImportedPiece(PersistToken(rawToken, normalizedToken));
                }

                // Pen mode and pending labels are reset, but the position and the drill, notch and
                // dead-move flags carry into the new piece.
                isDrawing = false;
                isSlitPen = false;
                pendingLabel = null;
                skipNextTextLine = false;
            }
            else if (token.SequenceEqual("M15") || token.SequenceEqual("A")) isDrawing = false;
            else if (token.SequenceEqual("D1"))
            {
                if (ImportPenD1D2)
                {
                    isSlitPen = true;
                    isDrawing = false;
                }
            }
            else if (token.SequenceEqual("D2")) isSlitPen = false;
            else if (token.SequenceEqual("M14") || token.SequenceEqual("B"))
            {
                isDrawing = true;
                isSlitPen = false;
                // A NaN point separates subpaths, so a second pen-down starts a new path at the
                // current position instead of joining the last one.
                if (cur.Contour.Count > 0)
                    cur.Contour.Add(new IsoPoint(double.NaN, double.NaN));
                cur.Contour.Add(new IsoPoint(cx, cy));
            }
            else if (token.SequenceEqual("M19")) isSlitNotch = true;
            else if (token.SequenceEqual("M43") || token.SequenceEqual("R") || token.SequenceEqual("M44"))
            {
                // After a pen-up move the hole is placed at once at the current position;
                // otherwise drilling is armed for the next move with X and Y. M44 gives a square
                // hole; M43 and R give a round one.
                if (isDeadMove)
                {
                    cur.Holes.Add(new IsoHole
                    {
                        Center = new IsoPoint(cx, cy),
                        Diameter = 3.0,
                        Type = token.SequenceEqual("M44") ? IsoHoleType.Square : IsoHoleType.Round
                    });
                }
                else
                {
                    isDrill = true;
                    drillIsM44 = token.SequenceEqual("M44");
                }
            }
            else if (token.IndexOf("M31", StringComparison.Ordinal) >= 0)
            {
                bool hasX = token.Contains('X');
                bool hasY = token.Contains('Y');
                if (hasX || hasY)
                {
                    prevX = cx;
                    prevY = cy;
                    isDeadMove = true;
                    if (hasX)
                        cx = ExtractValue(token, 'X', cx);
                    if (hasY)
                        cy = ExtractValue(token, 'Y', cy);
                }

                if (ImportLabelsM31)
                {
                    IsoLabel lbl = new IsoLabel { Position = new IsoPoint(cx, cy) };
                    cur.Labels.Add(lbl);
                    pendingLabel = lbl;
                }
                else
                {
                    skipNextTextLine = true;
                }
            }
            else if (IsIgnoredImportCommand(token))
            {
                // Commands that do not affect the imported geometry.
            }
            else
            {
                // Any token containing X or Y is a move, and a missing axis keeps its value: "X10"
                // at (5,7) moves to (10,7).
                bool hasX = token.Contains('X');
                bool hasY = token.Contains('Y');

                if (hasX || hasY)
                {
                    prevX = cx;
                    prevY = cy;
                    // Records whether this move was made with the pen up; the next M43, R or M44
                    // token reads it.
                    isDeadMove = !isDrawing;
                }

                if (hasX)
                    cx = ExtractValue(token, 'X', cx);
                if (hasY)
                    cy = ExtractValue(token, 'Y', cy);

                // In pen mode a move only adds a segment, and only when both axes are given and
                // the points differ by at least 1e-6 on some axis; continue skips holes, notches
                // and contour.
                if (ImportPenD1D2 && isSlitPen && hasX && hasY)
                {
                    if (!IsSamePoint(prevX, prevY, cx, cy))
                    {
                        cur.Segments.Add(new IsoSegment
                        {
                            A = new IsoPoint(prevX, prevY),
                            B = new IsoPoint(cx, cy),
                            Type = IsoEntityType.InternalMark,
                            OriginalLine = PersistToken(rawToken, normalizedToken)
                        });
                    }
                    continue;
                }

                bool isM43 = token.IndexOf("M43", StringComparison.Ordinal) >= 0;
                bool isM44 = token.IndexOf("M44", StringComparison.Ordinal) >= 0;
                // A token carrying M43, M44, or R plus a coordinate drills at its own position.
                bool isInlineDrill = isM43 || isM44 || IsInlineRDrillCommand(token);

                // An armed drill takes precedence and fires only on a move with both axes, then is
                // disarmed.
                bool pendingDrill = isDrill || drillIsM44;

                if (pendingDrill && hasX && hasY)
                {
                    cur.Holes.Add(new IsoHole
                    {
                        Center = new IsoPoint(cx, cy),
                        Diameter = 3.0,
                        Type = (isM44 || drillIsM44) ? IsoHoleType.Square : IsoHoleType.Round
                    });
                    isDrill = false;
                    drillIsM44 = false;
                }
                else if (isInlineDrill && hasX && hasY)
                {
                    cur.Holes.Add(new IsoHole
                    {
                        Center = new IsoPoint(cx, cy),
                        Diameter = 3.0,
                        Type = isM44 ? IsoHoleType.Square : IsoHoleType.Round
                    });
                }
                else if (isSlitNotch && hasX && hasY)
                {
                    // The notch runs from the previous to the new position, its size being their
                    // distance: (0,0) to (3,4) gives 5.
                    double dx = cx - prevX;
                    double dy = cy - prevY;
                    double lunghezza = Math.Sqrt(dx * dx + dy * dy);
                    cur.Notches.Add(new IsoNotch
                    {
                        Position = new IsoPoint(prevX, prevY),
                        EndPosition = new IsoPoint(cx, cy),
                        Type = NotchType.Slit,
                        Size = lunghezza
                    });
                    isSlitNotch = false;
                }
                else if (isDrawing && hasX && hasY)
                {
                    // While drawing, only moves with both X and Y add a contour point; single-axis
                    // moves update the position alone.
                    cur.Contour.Add(new IsoPoint(cx, cy));
                }
            }
        }

        if (cur.Contour.Count > 0)
            doc.Pieces.Add(cur);

        return doc;
    }

    /// <summary>
    /// True if any character changes under invariant uppercasing, meaning the token contains
    /// lowercase letters.
    /// </summary>
    private static bool NeedsUpperInvariant(ReadOnlySpan<char> value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.ToUpperInvariant(c) != c)
                return true;
        }

        return false;
    }

    private static IsoPiece CreateImportedPiece(string name)
    {
        return new IsoPiece { Name = name };
    }

    /// <summary>
    /// Returns the uppercased string when one was made, so stored names and lines are always
    /// uppercase.
    /// </summary>
    private static string PersistToken(ReadOnlySpan<char> rawToken, string normalizedToken)
    {
        return normalizedToken ?? rawToken.ToString();
    }

    private static bool IsIgnoredImportCommand(ReadOnlySpan<char> token)
    {
        if (IsIgnoredExactCommand(token)) return true;

        char first = token[0];
        if (first == 'F' || first == 'H' || first == 'Z') return true;
        if (first == '/') return true;

        return false;
    }

    /// <summary>
    /// Length checks first narrow the candidates; the M6 test matches M60 through M69.
    /// </summary>
    private static bool IsIgnoredExactCommand(ReadOnlySpan<char> token)
    {
        if (token.Length == 1)
            return token[0] == 'L' || token[0] == 'O';

        if (token.Length == 2)
            return token.SequenceEqual("D4");

        if (token.Length != 3)
            return false;

        if (token.SequenceEqual("G70") ||
            token.SequenceEqual("G71") ||
            token.SequenceEqual("G91") ||
            token.SequenceEqual("M17") ||
            token.SequenceEqual("M18") ||
            token.SequenceEqual("M20") ||
            token.SequenceEqual("M40") ||
            token.SequenceEqual("M41") ||
            token.SequenceEqual("M42") ||
            token.SequenceEqual("M46") ||
            token.SequenceEqual("M47") ||
            token.SequenceEqual("M48") ||
            token.SequenceEqual("M51") ||
            (token[0] == 'M' && token[1] == '6' && token[2] >= '0' && token[2] <= '9') ||
            token.SequenceEqual("M90") ||
            token.SequenceEqual("M91") ||
            token.SequenceEqual("M92"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// R anywhere with X or Y counts, such as "RX5Y5".
    /// </summary>
    private static bool IsInlineRDrillCommand(ReadOnlySpan<char> token)
    {
        return token.Contains('R') && (token.Contains('X') || token.Contains('Y'));
    }

    private static bool IsSamePoint(double ax, double ay, double bx, double by)
    {
        return Math.Abs(ax - bx) < 0.000001 && Math.Abs(ay - by) < 0.000001;
    }

    /// <summary>
    /// Reads digits, '.', '-' and '+' after the first occurrence of the axis letter and parses them
    /// with the invariant culture: for "X12.5Y-3" and axis 'Y' the slice is "-3". An empty or
    /// unparseable slice, such as from "XA", returns the fallback.
    /// </summary>
    private static double ExtractValue(ReadOnlySpan<char> text, char axis, double fallback)
    {
        int index = text.IndexOf(axis);
        if (index < 0)
            return fallback;

        int start = index + 1;
        int pos = start;
        for (; pos < text.Length; pos++)
        {
            char c = text[pos];
            if (!char.IsDigit(c) && c != '.' && c != '-' && c != '+')
                break;
        }

        return double.TryParse(
            text.Slice(start, pos - start),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out double value)
            ? value
            : fallback;
    }
}
