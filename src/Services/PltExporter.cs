/*
 * Turns an IsoDocument into an HPGL plotter file: Save checks the settings and the geometry,
 * resets the shared state, writes an IN header, an optional CO metadata line and PA, then emits
 * the pieces and writes the file in one step. Pieces go out either piece by piece or one category
 * at a time across all pieces. In each category, pen selection and the PU/PD helpers append
 * commands to one shared StringBuilder while the bounds of every emitted point are tracked. For
 * contours, the contour points are split into blocks at invalid points and grouped into connected
 * components. The component with the largest box becomes the outline, and notch tongues can be cut
 * inline at block junctions or along segments. FinalizeReport then turns the tracked bounds and
 * counters into the returned report.
 */
using System.IO;
using System.Linq;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using PriveVia.Models;

namespace PriveVia.Services;

/// <summary>
/// Esportazione PLT/HPGL dedicata alla macchina Esse Cut Smart2000.
///
/// Regole:
/// - file come testo HPGL: IN; PA; entità; SP0;
/// - contorni su un unico SP;
/// - fori standard e fori ausiliari su SP configurabili;
/// - linee interne su SP configurabile;
/// - testo nativo HPGL con comando LBtesto&ETX oppure tracciato vettoriale;
/// - coordinate in passi macchina (passi/mm configurabili);
/// - I contorni vengono scritti per catene continue per ridurre spostamenti PU; non usare un comando di chiusura artificiale.
///
/// Il campo PltIncludeComments aggiunge una riga CO con i metadati di scala.
/// </summary>
public sealed class PltExporter
{
    /// <summary>
    /// Source of every pen number, size, symbol and mode. Each export step reads it again, so
    /// changing the settings between Save calls changes the next file.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The whole file is built in memory and written only after the drawing-command check passes,
    /// so a failed export never creates or overwrites the target file.
    /// </summary>
    private readonly StringBuilder _sb = new();
    /// <summary>
    /// Multiplier from raw millimetres to output units, set once per Save. For example, 40 units/mm
    /// at export scale 1.0 gives 40, so a coordinate of 12.5 mm is written as 500.
    /// </summary>
    private double _factor;
    /// <summary>
    /// Pen currently written to the file. The -1 start value matches no pen, so the first SelectPen
    /// of an export always emits an SP command.
    /// </summary>
    private int _currentPen = -1;
    /// <summary>
    /// Counts PD moves plus the CI and LB commands, which draw without a PD. Save refuses to write
    /// a file when it stays at zero.
    /// </summary>
    private int _drawingCommands;
    /// <summary>
    /// The four bounds hold raw world millimetres, before _factor is applied. They are updated only
    /// through TrackPoint.
    /// </summary>
    private double _minX;
    private double _minY;
    private double _maxX;
    private double _maxY;
    /// <summary>
    /// Stays false until the first finite point is tracked. FinalizeReport skips the size fields
    /// while it is false.
    /// </summary>
    private bool _hasTrackedBounds;
    /// <summary>
    /// The declared placement area, divided by the export scale so it is in the same raw units as
    /// the tracked geometry. Zero disables label fitting.
    /// </summary>
    private double _declaredAreaWidthRaw;
    private double _declaredAreaHeightRaw;
    /// <summary>
    /// Replaced by a fresh report on every Save. All Export methods add their counts and warnings
    /// to it.
    /// </summary>
    private PltExportReport _report = new();

    public PltExporter(AppSettings settings)
    {
        // All state lives in instance fields that Save resets, so one instance can run several
        // exports one after another, but calls must not overlap.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public PltExportReport Save(IsoDocument document, string path)
    {
        // Both arguments are checked before anything is reset or written.
        if (document is null) throw new ArgumentNullException(nameof(document));
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException(LocalizationService.T("Il percorso del file PLT non è valido."), nameof(path));

        // Both validations throw InvalidDataException before any output is built, so a bad setting
        // or point stops the whole export.
        ValidateSettings();
        ValidateDocument(document);
        // Example: 40 units/mm with export scale 2 gives a factor of 80, so a 10 mm raw move
        // becomes 800 units.
        _factor = _settings.PltUnitsPerMm * _settings.PltExportScale;
        _sb.Clear();
        // Puts the pen state, counter and bounds back to their starting values so a reused
        // instance does not carry data from the previous file.
        _currentPen = -1;
        _drawingCommands = 0;
        // Infinite seeds keep the bounds meaningless until TrackPoint sets real values;
        // _hasTrackedBounds guards their use.
        _minX = _minY = double.PositiveInfinity;
        _maxX = _maxY = double.NegativeInfinity;
        _hasTrackedBounds = false;
        _report = CreateInitialReport(document);
        // The placement area is preferred; the document size is only the fallback when no area is
        // set.
        double declaredWidthMm = document.PlacementArea?.WidthMm ?? document.Width;
        double declaredHeightMm = document.PlacementArea?.HeightMm ?? document.Height;
        // Example: an area 1000 mm wide at export scale 2 gives 500 raw mm, the width against
        // which the unscaled label positions are fitted.
        _declaredAreaWidthRaw = double.IsFinite(declaredWidthMm) && declaredWidthMm > 0 ? declaredWidthMm / _settings.PltExportScale : 0;
        _declaredAreaHeightRaw = double.IsFinite(declaredHeightMm) && declaredHeightMm > 0 ? declaredHeightMm / _settings.PltExportScale : 0;

        // IN must come first; the optional CO line is placed between IN and PA.
        _sb.Append("IN;");
        if (_settings.PltIncludeComments)
            _report.MetadataCommentWritten = AppendMelteLorHpglMetadata957(document);
        _sb.Append("PA;");

        // Null pieces are removed here, so the export loops never see them.
        var pieces = document.Pieces.Where(p => p is not null).ToList();
        // In this mode each piece is finished, in the fixed order of ExportPieceSequential, before
        // the next piece starts.
        if (AppSettings.NormalizePltDrawingOrderMode(_settings.PltDrawingOrderMode) == "SequentialIso")
        {
            foreach (var piece in pieces)
                ExportPieceSequential(piece);
        }
        else
        {
            // In the custom order, each category is run over every piece before the next category.
            // For "Contours,Drill1", every outline comes out before any drill. Names the switch in
            // ExportCategory does not know are ignored.
            var customOrder = AppSettings.NormalizePltCustomDrawingOrder(_settings.PltCustomDrawingOrder)
                .Split(',', StringSplitOptions.None);
            foreach (var category in customOrder)
                foreach (var piece in pieces)
                    ExportCategory(piece, category);
        }

        // The file ends on pen 0 with the pen raised.
        SelectPen(0);
        _sb.Append("PU;");
        // The report is completed even when the next check throws.
        FinalizeReport(document);
        // Counts only real drawing commands, so a file with nothing but pen selections and pen-up
        // moves is rejected.
        if (_drawingCommands == 0)
            throw new InvalidOperationException(LocalizationService.T("Nessuna entità PLT è stata generata. Controllare gli utensili SP0 e le entità presenti nel file."));

        // UTF-8 without a byte order mark, so the file begins directly with "IN;".
        File.WriteAllText(path, _sb.ToString(), new UTF8Encoding(false));
        return _report;
    }

    private bool AppendMelteLorHpglMetadata957(IsoDocument document)
    {
        try
        {
            // The inverse of the factor gives millimetres per output unit. For example, a factor
            // of 40 gives 0.025.
            double scalePerUnitMm = _factor > 0 && double.IsFinite(_factor) ? 1.0 / _factor : 0.0;
            if (!double.IsFinite(scalePerUnitMm) || scalePerUnitMm <= 0)
                return false;

            // Width and height fall back one at a time to the document size when the placement
            // value is missing, non-finite or not positive.
            double widthMm = document?.PlacementArea?.WidthMm ?? 0.0;
            double heightMm = document?.PlacementArea?.HeightMm ?? 0.0;
            if (!double.IsFinite(widthMm) || widthMm <= 0)
                widthMm = document?.Width ?? 0.0;
            if (!double.IsFinite(heightMm) || heightMm <= 0)
                heightMm = document?.Height ?? 0.0;

            // The metadata goes inside a quoted CO command, so the plotter treats it as a comment.
            // Numbers use the invariant culture so a comma decimal separator never appears.
            _sb.Append("CO \"PRIVEVIA HPGL PATCH=957 SCALE_MM_PER_UNIT=");
            _sb.Append(scalePerUnitMm.ToString("0.########", CultureInfo.InvariantCulture));
            _sb.Append(" UNITS_PER_MM=");
            _sb.Append(_settings.PltUnitsPerMm.ToString("0.########", CultureInfo.InvariantCulture));
            _sb.Append(" EXPORT_SCALE=");
            _sb.Append(_settings.PltExportScale.ToString("0.########", CultureInfo.InvariantCulture));
            // The area part is left out unless both sides are finite and positive.
            if (double.IsFinite(widthMm) && widthMm > 0 && double.IsFinite(heightMm) && heightMm > 0)
            {
                _sb.Append(" AREA_MM=");
                _sb.Append(widthMm.ToString("0.###", CultureInfo.InvariantCulture));
                _sb.Append("x");
                _sb.Append(heightMm.ToString("0.###", CultureInfo.InvariantCulture));
            }
            _sb.Append("\";");
            return true;
        }
        catch
        {
            // Any failure while composing the line leaves the flag false instead of stopping the
            // export.
            return false;
        }
    }

    private PltExportReport CreateInitialReport(IsoDocument document)
    {
        var report = new PltExportReport
        {
            PieceCount = document.Pieces.Count,
            NotchPlacement = AppSettings.NormalizePltNotchPlacement(_settings.PltNotchPlacement)
        };

        // A pen number of 0 means the category is not exported. Each Export method returns early
        // on pen 0, and the report lists these names.
        if (_settings.PltContourPen == 0) report.ExcludedCategories.Add("Contours");
        if (_settings.PltInternalLinesPen == 0) report.ExcludedCategories.Add("InternalLines");
        if (_settings.PltDrill1Pen == 0) report.ExcludedCategories.Add("Drill1");
        if (_settings.PltDrill2Pen == 0) report.ExcludedCategories.Add("Drill2");
        if (_settings.PltLabelsPen == 0) report.ExcludedCategories.Add("Labels");
        if (_settings.PltNotchesPen == 0) report.ExcludedCategories.Add("Notches");

        // Inline notches are drawn from inside ExportContours, which returns at once when the
        // contour pen is 0, so these notches would be silently lost.
        if (report.NotchPlacement == "DuringContour" && _settings.PltNotchesPen != 0 && _settings.PltContourPen == 0)
            report.Warnings.Add(LocalizationService.T("Le tacche durante il contorno non possono essere esportate perché il contorno è impostato su SP0."));

        return report;
    }

    private void FinalizeReport(IsoDocument document)
    {
        _report.DrawingCommands = _drawingCommands;
        // Without any tracked point, the size fields keep their defaults.
        if (_hasTrackedBounds)
        {
            // Geometry size is the span of the drawn points. Bounded size measures from the origin
            // when every point is positive. Example: x from 10 to 110 gives geometry 100 and
            // bounded 110.
            var geometryWidth = Math.Max(0, _maxX - _minX);
            var geometryHeight = Math.Max(0, _maxY - _minY);
            var boundedWidth = Math.Max(0, _maxX - Math.Min(0, _minX));
            var boundedHeight = Math.Max(0, _maxY - Math.Min(0, _minY));
            // Tracked values are raw millimetres, so the export scale turns them into the size
            // actually written.
            _report.GeometryWidthMm = geometryWidth * _settings.PltExportScale;
            _report.GeometryHeightMm = geometryHeight * _settings.PltExportScale;
            _report.WidthMm = boundedWidth * _settings.PltExportScale;
            _report.HeightMm = boundedHeight * _settings.PltExportScale;
            // Example: 110 mm at 40 units/mm gives 4400 units.
            _report.WidthHpglUnits = (long)Math.Round(_report.WidthMm * _settings.PltUnitsPerMm, MidpointRounding.AwayFromZero);
            _report.HeightHpglUnits = (long)Math.Round(_report.HeightMm * _settings.PltUnitsPerMm, MidpointRounding.AwayFromZero);
        }

        var declaredWidth = document.PlacementArea?.WidthMm ?? 0;
        var declaredHeight = document.PlacementArea?.HeightMm ?? 0;
        // Each side falls back separately to the document size, in the same way as in Save and the
        // metadata line.
        if (!double.IsFinite(declaredWidth) || declaredWidth <= 0) declaredWidth = document.Width;
        if (!double.IsFinite(declaredHeight) || declaredHeight <= 0) declaredHeight = document.Height;
        _report.DeclaredWidthMm = Math.Max(0, declaredWidth);
        _report.DeclaredHeightMm = Math.Max(0, declaredHeight);
        // A side counts only when it is declared, and only when it is exceeded by more than 0.1
        // mm, so rounding does not raise the warning.
        _report.ExceedsDeclaredArea =
            (_report.DeclaredWidthMm > 0 && _report.GeometryWidthMm > _report.DeclaredWidthMm + 0.1) ||
            (_report.DeclaredHeightMm > 0 && _report.GeometryHeightMm > _report.DeclaredHeightMm + 0.1);
        if (_report.ExceedsDeclaredArea)
            _report.Warnings.Add(string.Format(CultureInfo.CurrentCulture,
                LocalizationService.T("Il PLT supera l'area dichiarata: file {0:0.###} x {1:0.###} mm, area {2:0.###} x {3:0.###} mm."),
                _report.GeometryWidthMm, _report.GeometryHeightMm, _report.DeclaredWidthMm, _report.DeclaredHeightMm));
    }

    private void ValidateSettings()
    {
        // Unit and scale must be finite and strictly positive, since they multiply every
        // coordinate and divide the declared area.
        if (!double.IsFinite(_settings.PltUnitsPerMm) || _settings.PltUnitsPerMm <= 0)
            throw new InvalidDataException(LocalizationService.T("Passo export PLT non valido."));
        if (!double.IsFinite(_settings.PltExportScale) || _settings.PltExportScale <= 0)
            throw new InvalidDataException(LocalizationService.T("Scala export PLT non valida."));
        var drill1Symbol = AppSettings.NormalizePltHoleSymbol(_settings.PltDrill1Symbol);
        var drill2Symbol = AppSettings.NormalizePltHoleSymbol(_settings.PltDrill2Symbol);
        // Diameters may be zero only for the Point symbol, which draws nothing sized. Circle and
        // Cross need a positive size.
        if (!double.IsFinite(_settings.PltDrill1DiameterMm) || _settings.PltDrill1DiameterMm < 0 ||
            !double.IsFinite(_settings.PltDrill2DiameterMm) || _settings.PltDrill2DiameterMm < 0 ||
            (drill1Symbol != "Point" && _settings.PltDrill1DiameterMm <= 0) ||
            (drill2Symbol != "Point" && _settings.PltDrill2DiameterMm <= 0))
            throw new InvalidDataException(LocalizationService.T("Diametro simbolo foro PLT non valido."));
        // A notch length or width of 0 is allowed; it switches off the fixed tongue length or the
        // rectangular mouth.
        if (!double.IsFinite(_settings.PltNotchLengthMm) || _settings.PltNotchLengthMm < 0)
            throw new InvalidDataException(LocalizationService.T("Lunghezza tacca PLT non valida."));
        if (!double.IsFinite(_settings.PltNotchWidthMm) || _settings.PltNotchWidthMm < 0)
            throw new InvalidDataException(LocalizationService.T("Larghezza tacca PLT non valida."));
    }

    private static void ValidateDocument(IsoDocument document)
    {
        // Every piece is checked for non-finite offsets, points, sizes and angles, and all
        // problems found are reported together in one exception.
        var issues = new List<string>();
        foreach (var piece in document.Pieces)
        {
            var pieceName = string.IsNullOrWhiteSpace(piece.Name) ? "?" : piece.Name;

            if (!double.IsFinite(piece.OffsetX) || !double.IsFinite(piece.OffsetY))
                issues.Add(string.Format(LocalizationService.T("Offset non valido nel pezzo {0}."), pieceName));

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                var p = piece.Contour[i];
                // A point with both coordinates NaN is a separator between contour blocks, so it
                // is accepted. Any other non-finite coordinate is an error.
                if (!(double.IsNaN(p.X) && double.IsNaN(p.Y)) && !Valid(p))
                    issues.Add(string.Format(LocalizationService.T("Punto contorno non valido nel pezzo {0}, indice {1}."), pieceName, i));
            }

            for (int i = 0; i < piece.Segments.Count; i++)
            {
                var s = piece.Segments[i];
                if (!Valid(s.A) || !Valid(s.B))
                    issues.Add(string.Format(LocalizationService.T("Segmento non valido nel pezzo {0}, indice {1}."), pieceName, i));
            }

            for (int i = 0; i < piece.Notches.Count; i++)
            {
                var n = piece.Notches[i];
                if (!Valid(n.Position) || (n.EndPosition is not null && !Valid(n.EndPosition)) ||
                    !double.IsFinite(n.Size) || !double.IsFinite(n.Width) || !double.IsFinite(n.AngleDeg))
                    issues.Add(string.Format(LocalizationService.T("Tacca non valida nel pezzo {0}, indice {1}."), pieceName, i));
            }

            for (int i = 0; i < piece.Holes.Count; i++)
            {
                var h = piece.Holes[i];
                if (!Valid(h.Center) || !double.IsFinite(h.Diameter))
                    issues.Add(string.Format(LocalizationService.T("Foro non valido nel pezzo {0}, indice {1}."), pieceName, i));
            }

            for (int i = 0; i < piece.Labels.Count; i++)
            {
                var l = piece.Labels[i];
                if (!Valid(l.Position) || !double.IsFinite(l.AngleDeg))
                    issues.Add(string.Format(LocalizationService.T("Scritta non valida nel pezzo {0}, indice {1}."), pieceName, i));
            }

            // Collection stops after the piece that brings the list to 20 issues, so very broken
            // documents are not scanned to the end.
            if (issues.Count >= 20) break;
        }

        if (issues.Count > 0)
        {
            // At most 20 issues are shown, each as a bullet line.
            var visibleIssues = issues.Take(20).Select(e => "• " + e).ToArray();
            var details = LocalizationService.T("Dati PLT non validi nel documento:") + Environment.NewLine + string.Join(Environment.NewLine, visibleIssues);
            if (issues.Count >= 20)
                details += Environment.NewLine + LocalizationService.T("Sono stati mostrati soltanto i primi 20 errori.");
            throw new InvalidDataException(details);
        }
    }

    /// <summary>
    /// Fixed order for one piece: labels, outline, separate notches, internal lines, drill 1, drill
    /// 2.
    /// </summary>
    private void ExportPieceSequential(IsoPiece piece)
    {
        ExportLabels(piece);
        ExportContours(piece);
        if (AppSettings.NormalizePltNotchPlacement(_settings.PltNotchPlacement) == "Separate") ExportNotches(piece);
        ExportInternalLines(piece);
        ExportHoles(piece, IsoHoleType.Drill);
        ExportHoles(piece, IsoHoleType.AuxiliaryDrill);
    }

    private void ExportCategory(IsoPiece piece, string category)
    {
        switch (category)
        {
            case "Contours": ExportContours(piece); break;
            // In DuringContour mode, notches are drawn by ExportContours, so this category adds
            // nothing then.
            case "Notches": if (AppSettings.NormalizePltNotchPlacement(_settings.PltNotchPlacement) == "Separate") ExportNotches(piece); break;
            case "Drill1": ExportHoles(piece, IsoHoleType.Drill); break;
            case "Drill2": ExportHoles(piece, IsoHoleType.AuxiliaryDrill); break;
            case "InternalLines": ExportInternalLines(piece); break;
            case "Labels": ExportLabels(piece); break;
        }
    }

    private void ExportContours(IsoPiece piece)
    {
        // Pen 0 disables outlines and also every inline notch.
        if (_settings.PltContourPen == 0) return;
        // Only the main component is cut here. The other blocks go to ExportInternalLines.
        var classification = ClassifyContourBlocks(piece);
        if (classification.MainBlocks.Count == 0) return;

        // Taking the count before drawing shows whether this piece produced any outline command,
        // for the report counter.
        int drawingCommandsBefore = _drawingCommands;
        var exportedNotches = new HashSet<int>();
        // The block that holds the start point is cut first.
        var orderedBlocks = OrderMainBlocksFromStartPoint(classification.MainBlocks, piece.StartPointIndex);
        var drawJunctionNotches = AppSettings.NormalizePltNotchPlacement(_settings.PltNotchPlacement) == "DuringContour";
        // Plans exist only in DuringContour mode, with a notch pen set and a positive notch width.
        // Building them marks their notches as exported.
        var junctionNotchPlans = drawJunctionNotches && _settings.PltNotchesPen != 0 && _settings.PltNotchWidthMm > 0.000001
            ? BuildJunctionNotchPlans(piece, orderedBlocks, exportedNotches)
            : new Dictionary<int, JunctionNotchPlan>();

        for (int blockPos = 0; blockPos < orderedBlocks.Count; blockPos++)
        {
            JunctionNotchPlan? incomingJunctionNotch = null;
            JunctionNotchPlan? outgoingJunctionNotch = null;
            if (orderedBlocks.Count > 1)
            {
                // Plans are keyed by the position of the block that comes before each junction.
                // With 3 blocks, block 0 takes its incoming plan from key 2 and its outgoing plan
                // from key 0.
                var previousBlockPos = (blockPos - 1 + orderedBlocks.Count) % orderedBlocks.Count;
                junctionNotchPlans.TryGetValue(previousBlockPos, out incomingJunctionNotch);
                junctionNotchPlans.TryGetValue(blockPos, out outgoingJunctionNotch);
            }

            // The incoming mouth end becomes the start of this block and the outgoing mouth start
            // becomes its end, so the contour is not cut over the notch mouth.
            DrawContourBlock(piece, orderedBlocks[blockPos], blockPos == 0, exportedNotches, incomingJunctionNotch?.EndProfile, outgoingJunctionNotch?.StartProfile);

            // The tongue is cut with the contour pen from the end of this block to the start of
            // the next one, which the next iteration picks up.
            if (outgoingJunctionNotch is not null)
            {
                // Esse Cut / HPGL review: open junction before the profile point,
                // remove the small material tongue, then continue on the profile
                // after the second junction point.
                DrawOpenRectangularNotch(
                    piece,
                    outgoingJunctionNotch.Notch,
                    outgoingJunctionNotch.StartProfile,
                    outgoingJunctionNotch.EndProfile,
                    _settings.PltContourPen,
                    cursorAlreadyAtStart: false);
                SelectPen(_settings.PltContourPen);
            }
            else if (drawJunctionNotches && _settings.PltNotchesPen != 0 && orderedBlocks.Count > 1)
            {
                // Used when no plan could be built for this junction: a notch found near the gap
                // is drawn as a stroke away from the contour and back.
                DrawJunctionNotchIfPresent(piece, orderedBlocks[blockPos], orderedBlocks[(blockPos + 1) % orderedBlocks.Count], exportedNotches);
            }
        }

        // Slit notches not yet used anywhere are drawn after the outline, whatever their distance
        // from it.
        if (drawJunctionNotches && _settings.PltNotchesPen != 0)
            DrawRemainingInlineNotches(piece, exportedNotches);
        // A piece adds one to the contour count, however many blocks it has.
        if (_drawingCommands > drawingCommandsBefore) _report.Contours++;
        // The set holds every notch used by this piece, including the planned ones, so each notch
        // is counted once.
        if (drawJunctionNotches && _settings.PltNotchesPen != 0) _report.Notches += exportedNotches.Count;
    }

    /// <summary>
    /// Cuts one block as a connected pen-down chain. It can skip disabled segments, reverse marked
    /// ones, start at the start point and be trimmed to notch mouth points.
    /// </summary>
    private void DrawContourBlock(IsoPiece piece, List<int> block, bool useStartPoint, HashSet<int>? exportedNotches = null, IsoPoint? startTrim = null, IsoPoint? endTrim = null)
    {
        if (block.Count < 2) return;
        // A segment is identified by the lower of its two contour indexes, so segment 4 joins
        // points 4 and 5.
        var disabled = new HashSet<int>(piece.DisabledSegmentIndexes.Concat(piece.CommonLineDisabledSegmentIndexes));
        var reversed = new HashSet<int>(piece.ReversedSegmentIndexes);
        exportedNotches ??= new HashSet<int>();
        var duringContour = AppSettings.NormalizePltNotchPlacement(_settings.PltNotchPlacement) == "DuringContour";
        int segmentCount = block.Count - 1;
        if (segmentCount <= 0) return;
        int firstSegment = 0;
        // Only the first block is rotated. Example: 5 points give 4 segments; with the start point
        // at local index 2, the segments are cut in the order 2, 3, 0, 1.
        if (useStartPoint)
        {
            int idx = block.IndexOf(piece.StartPointIndex);
            if (idx >= 0 && idx < segmentCount) firstSegment = idx;
        }

        double projectedStartDistance = double.PositiveInfinity;
        double projectedEndDistance = double.PositiveInfinity;
        int trimStartBlockSegment = startTrim is not null ? FindNearestBlockSegment(piece, block, startTrim, out projectedStartDistance) : -1;
        int trimEndBlockSegment = endTrim is not null ? FindNearestBlockSegment(piece, block, endTrim, out projectedEndDistance) : -1;
        // A trim point is used only when it lies within 0.5 mm of a segment of this block;
        // otherwise that end of the block is cut in full.
        if (trimStartBlockSegment >= 0 && projectedStartDistance > 0.5) trimStartBlockSegment = -1;
        if (trimEndBlockSegment >= 0 && projectedEndDistance > 0.5) trimEndBlockSegment = -1;

        SelectPen(_settings.PltContourPen);
        Point? cursor = null;
        for (int k = 0; k < segmentCount; k++)
        {
            // The wrap-around leaves a gap between the last and first segment of an open block;
            // the cursor check then inserts a pen-up move.
            int local = (firstSegment + k) % segmentCount;
            // Segments before the trim start or after the trim end are skipped, and the cursor is
            // reset so the next segment that is drawn begins with a PU.
            if (trimStartBlockSegment >= 0 && local < trimStartBlockSegment)
            {
                cursor = null;
                continue;
            }
            if (trimEndBlockSegment >= 0 && local > trimEndBlockSegment)
            {
                cursor = null;
                continue;
            }
            int i0 = block[local];
            int i1 = block[local + 1];
            // Guards against indexes that fall outside the contour.
            if (i0 < 0 || i1 < 0 || i0 >= piece.Contour.Count || i1 >= piece.Contour.Count) continue;
            var p0 = piece.Contour[i0];
            var p1 = piece.Contour[i1];
            if (!Valid(p0) || !Valid(p1)) continue;
            var idx = Math.Min(i0, i1);
            // A disabled segment breaks the chain, so the next drawn segment starts with a pen-up
            // move.
            if (disabled.Contains(idx)) { cursor = null; continue; }
            // A reversed segment is cut from its second point to its first.
            bool trimContainsReversed = reversed.Contains(idx);
            IsoPoint traversalStart = trimContainsReversed ? p1 : p0;
            IsoPoint traversalEnd = trimContainsReversed ? p0 : p1;
            // The trimmed segment starts or ends at the mouth point instead of its vertex.
            if (local == trimStartBlockSegment && startTrim is not null) traversalStart = startTrim;
            if (local == trimEndBlockSegment && endTrim is not null) traversalEnd = endTrim;
            var a = World(piece, traversalStart);
            var b = World(piece, traversalEnd);
            // Continua i contorni senza stop macchina ai cambiamenti di direzione.
            if (cursor is null || Distance(cursor.Value, a) > 0.001) PenUp(a);
            // A pen-up move is emitted only when the next start is more than 0.001 raw mm from the
            // current end, so contiguous segments form one PD run.
            if (duringContour)
                DrawContourSegmentWithNotches(piece, traversalStart, traversalEnd, a, b, exportedNotches);
            else
                PenDown(b);
            cursor = b;
        }
        // A bare PU lifts the pen without moving it.
        _sb.Append("PU;");
    }

    /// <summary>
    /// Returns the local index of the segment of the block nearest to the point, with its distance,
    /// or -1 when none is usable. Ties keep the earlier segment.
    /// </summary>
    private static int FindNearestBlockSegment(IsoPiece piece, List<int> block, IsoPoint point, out double bestDistance)
    {
        bestDistance = double.PositiveInfinity;
        int bestSegment = -1;
        if (!Valid(point) || block.Count < 2)
            return -1;

        for (int local = 0; local + 1 < block.Count; local++)
        {
            int i0 = block[local];
            int i1 = block[local + 1];
            if (i0 < 0 || i1 < 0 || i0 >= piece.Contour.Count || i1 >= piece.Contour.Count)
                continue;
            var a = piece.Contour[i0];
            var b = piece.Contour[i1];
            if (!Valid(a) || !Valid(b))
                continue;
            if (!TryProjectPointOnSegment(point, a, b, out _, out _, out var distance))
                continue;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestSegment = local;
            }
        }

        return bestSegment;
    }

    /// <summary>
    /// Draws non-main contour components as polylines, then InternalMark segments, all with the
    /// internal-lines pen.
    /// </summary>
    private void ExportInternalLines(IsoPiece piece)
    {
        if (_settings.PltInternalLinesPen == 0) return;
        // The pen is selected before the check for content, so an SP command can appear even for a
        // piece with no internal lines.
        SelectPen(_settings.PltInternalLinesPen);
        // Classification is repeated here because ExportContours does not keep its result.
        var classification = ClassifyContourBlocks(piece);

        foreach (var block in classification.InternalBlocks)
        {
            if (DrawSimpleBlock(piece, block))
                _report.InternalLines++;
        }

        // Internal mark segments whose source line contains the given marker text are left out of
        // the file.
        foreach (var s in piece.Segments.Where(s => s.Type == IsoEntityType.InternalMark
            && (s.OriginalLine ?? string.Empty).IndexOf("HPGL_INTERNAL_DISABLED_1016D", StringComparison.OrdinalIgnoreCase) < 0))
        {
            if (!Valid(s.A) || !Valid(s.B)) continue;
            // Each mark is a separate single stroke and counts as one internal line.
            PenUp(World(piece, s.A)); PenDown(World(piece, s.B)); _sb.Append("PU;"); _report.InternalLines++;
        }
    }

    /// <summary>
    /// Draws the block as one polyline starting with a PU at its first valid point. Returns true
    /// only when at least one PD move was written.
    /// </summary>
    private bool DrawSimpleBlock(IsoPiece piece, List<int> block)
    {
        if (block.Count < 2) return false;
        bool started = false;
        bool drewSegment = false;
        foreach (var idx in block)
        {
            if (idx < 0 || idx >= piece.Contour.Count || !Valid(piece.Contour[idx])) continue;
            var p = World(piece, piece.Contour[idx]);
            if (!started) { PenUp(p); started = true; }
            else { PenDown(p); drewSegment = true; }
        }
        _sb.Append("PU;");
        return drewSegment;
    }

    /// <summary>
    /// Separate mode: each notch is drawn on its own with the notch pen, and only notches that were
    /// actually drawn are counted.
    /// </summary>
    private void ExportNotches(IsoPiece piece)
    {
        if (_settings.PltNotchesPen == 0) return;
        SelectPen(_settings.PltNotchesPen);
        foreach (var n in piece.Notches) if (DrawNotch(piece, n)) _report.Notches++;
    }

    /// <summary>
    /// Finds, for each pair of consecutive blocks (the last block paired with the first), one
    /// unused slit notch at the gap and its two mouth points on the contour.
    /// </summary>
    private Dictionary<int, JunctionNotchPlan> BuildJunctionNotchPlans(IsoPiece piece, List<List<int>> orderedBlocks, HashSet<int> exportedNotches)
    {
        var result = new Dictionary<int, JunctionNotchPlan>();
        if (orderedBlocks.Count < 2 || _settings.PltNotchWidthMm <= 0.000001)
            return result;

        for (int blockPos = 0; blockPos < orderedBlocks.Count; blockPos++)
        {
            var previousBlock = orderedBlocks[blockPos];
            var nextBlock = orderedBlocks[(blockPos + 1) % orderedBlocks.Count];
            // Notches already assigned in this loop are excluded, so one notch serves at most one
            // junction.
            var notchIndex = FindJunctionNotchIndex(piece, previousBlock, nextBlock, exportedNotches);
            if (notchIndex < 0)
                continue;

            var notch = piece.Notches[notchIndex];
            if (!TryBuildJunctionProfileInterval(piece, notch, previousBlock, nextBlock, out var notchStartProfile, out var notchEndProfile))
                continue;

            // Keyed by the position of the block before the junction, matching the lookup in
            // ExportContours.
            result[blockPos] = new JunctionNotchPlan
            {
                NotchIndex = notchIndex,
                Notch = notch,
                StartProfile = notchStartProfile,
                EndProfile = notchEndProfile
            };
            exportedNotches.Add(notchIndex);
        }

        return result;
    }

    /// <summary>
    /// Picks the unused slit notch whose position is within 5 mm of both the end of the previous
    /// block and the start of the next one. The smallest sum of the two distances wins.
    /// </summary>
    private int FindJunctionNotchIndex(IsoPiece piece, List<int> previousBlock, List<int> nextBlock, HashSet<int> exportedNotches)
    {
        if (previousBlock.Count == 0 || nextBlock.Count == 0)
            return -1;

        int previousEndpointIndex = previousBlock[previousBlock.Count - 1];
        int nextEndpointIndex = nextBlock[0];
        if (previousEndpointIndex < 0 || previousEndpointIndex >= piece.Contour.Count ||
            nextEndpointIndex < 0 || nextEndpointIndex >= piece.Contour.Count)
            return -1;

        var previousEndpoint = piece.Contour[previousEndpointIndex];
        var nextEndpoint = piece.Contour[nextEndpointIndex];
        if (!Valid(previousEndpoint) || !Valid(nextEndpoint))
            return -1;

        int bestNotchIndex = -1;
        double bestJunctionDistance = double.PositiveInfinity;
        const double maxDistanceMm = 5.0;
        for (int i = 0; i < piece.Notches.Count; i++)
        {
            if (exportedNotches.Contains(i))
                continue;

            var notch = piece.Notches[i];
            if (notch.Type != NotchType.Slit || !Valid(notch.Position))
                continue;

            var distanceToPrevious = PointDistance(notch.Position, previousEndpoint);
            var distanceToNext = PointDistance(notch.Position, nextEndpoint);
            if (distanceToPrevious > maxDistanceMm || distanceToNext > maxDistanceMm)
                continue;

            // With a strict comparison, a tie keeps the earlier notch index.
            var score = distanceToPrevious + distanceToNext;
            if (score < bestJunctionDistance)
            {
                bestJunctionDistance = score;
                bestNotchIndex = i;
            }
        }

        return bestNotchIndex;
    }

    /// <summary>
    /// Places the two mouth points half the notch width before and after the notch along the
    /// contour, on either side of the gap.
    /// </summary>
    private bool TryBuildJunctionProfileInterval(IsoPiece piece, IsoNotch notch, List<int> previousBlock, List<int> nextBlock, out IsoPoint startProfile, out IsoPoint endProfile)
    {
        startProfile = new IsoPoint();
        endProfile = new IsoPoint();
        if (previousBlock.Count < 2 || nextBlock.Count < 2 || !Valid(notch.Position))
            return false;

        // Example: a notch width of 2 mm walks 1 mm back along the previous block and 1 mm forward
        // along the next one.
        var halfWidth = Math.Max(0, _settings.PltNotchWidthMm) / 2.0;
        if (halfWidth <= 0.000001)
            return false;

        // Do not use the projected tangent of the two neighbouring segments.
        // A mouth opened on a very short tangent distorts the remaining profile
        // and causes residual internal tabs.
        // The two mouth points are therefore placed with equal arc length along
        // the continuous contour, centred on the slit centreline. The movement
        // is still made point by point by the exporter, but the resulting
        // profile no longer depends on one arbitrary neighbouring segment.
        if (!TryWalkOnBlockFromNotch(piece, previousBlock, notch.Position, halfWidth, backwards: true, out var startPoint))
            return false;
        // Fails when either block is too short to hold half the width, so no plan is made for that
        // junction.
        if (!TryWalkOnBlockFromNotch(piece, nextBlock, notch.Position, halfWidth, backwards: false, out var endPoint))
            return false;
        startProfile = startPoint;
        endProfile = endPoint;
        return true;
    }

    /// <summary>
    /// Finds the mouth point by walking an arc length along a continuous profile block.
    /// This is deliberately not a one-segment tangent projection: short adjacent
    /// contour moves must not change the position of the mouth.
    /// </summary>
    private static bool TryWalkOnBlockFromNotch(IsoPiece piece, List<int> block, IsoPoint notchOrigin, double distanceMm, bool backwards, out IsoPoint result)
    {
        result = new IsoPoint();
        if (block.Count < 2 || distanceMm <= 0.000001 || !Valid(notchOrigin))
            return false;

        // Backwards uses the last segment of the block and forwards uses the first segment, the
        // one that touches the junction.
        int firstLocalIndex = backwards ? block.Count - 2 : 0;
        int secondLocalIndex = backwards ? block.Count - 1 : 1;
        if (firstLocalIndex < 0 || secondLocalIndex < 0 || firstLocalIndex >= block.Count || secondLocalIndex >= block.Count)
            return false;

        var firstSegmentStart = piece.Contour[block[firstLocalIndex]];
        var firstSegmentEnd = piece.Contour[block[secondLocalIndex]];
        if (!Valid(firstSegmentStart) || !Valid(firstSegmentEnd))
            return false;

        // The notch is projected onto that segment and the walk starts there, not at the vertex.
        if (!TryProjectPointOnSegment(notchOrigin, firstSegmentStart, firstSegmentEnd, out _, out var projectedOnFirstSegment, out _))
            return false;

        var remaining = distanceMm;
        // Walking backwards heads toward the start of the last segment, walking forwards toward
        // the end of the first one.
        var targetOnFirst = backwards ? firstSegmentStart : firstSegmentEnd;
        if (TryAdvanceTowards(projectedOnFirstSegment, targetOnFirst, ref remaining, out result))
            return true;

        // Continue from the contour endpoint crossed by the first tangent. This is
        // what keeps short neighbouring segments included in a long, smooth interval.
        if (backwards)
        {
            // Each later step covers a whole earlier segment, carrying the distance left. Example:
            // 1.0 mm to walk on a last segment 0.4 mm long leaves 0.6 mm for the segment before
            // it.
            for (int local = block.Count - 2; local > 0; local--)
            {
                var from = piece.Contour[block[local]];
                var to = piece.Contour[block[local - 1]];
                if (!Valid(from) || !Valid(to))
                    return false;
                if (TryAdvanceTowards(from, to, ref remaining, out result))
                    return true;
            }
        }
        else
        {
            // Continues in the same way on the following segments of the next block.
            for (int local = 1; local + 1 < block.Count; local++)
            {
                var from = piece.Contour[block[local]];
                var to = piece.Contour[block[local + 1]];
                if (!Valid(from) || !Valid(to))
                    return false;
                if (TryAdvanceTowards(from, to, ref remaining, out result))
                    return true;
            }
        }

        // The block ran out before the distance was used up.
        return false;
    }

    /// <summary>
    /// Moves up to remaining along from-to. On success, the point is returned and remaining is set
    /// to zero; otherwise the segment length is subtracted. Example: from (0,0) to (3,0) with 1
    /// left gives (1,0).
    /// </summary>
    private static bool TryAdvanceTowards(IsoPoint from, IsoPoint to, ref double remaining, out IsoPoint result)
    {
        result = new IsoPoint();
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        // A degenerate segment consumes nothing and returns false, so the walk moves on to the
        // next segment.
        if (!double.IsFinite(length) || length <= 0.000001)
            return false;

        // The tiny margin lets a remaining value equal to the segment length land on the end
        // point.
        if (remaining <= length + 0.000000001)
        {
            var amount = Math.Clamp(remaining / length, 0.0, 1.0);
            result = new IsoPoint(from.X + dx * amount, from.Y + dy * amount);
            remaining = 0.0;
            return true;
        }

        remaining -= length;
        return false;
    }

    /// <summary>
    /// Marks the notch as used and selects the contour pen again so the next block continues with
    /// it.
    /// </summary>
    private void DrawJunctionNotchIfPresent(IsoPiece piece, List<int> previousBlock, List<int> nextBlock, HashSet<int> exportedNotches)
    {
        var notchIndex = FindJunctionNotchIndex(piece, previousBlock, nextBlock, exportedNotches);
        if (notchIndex < 0)
            return;

        var notch = piece.Notches[notchIndex];
        DrawInlineNotchDuringContour(piece, notch, notch.Position, cursorAlreadyAtProfilePoint: false);
        exportedNotches.Add(notchIndex);
        SelectPen(_settings.PltContourPen);
    }

    /// <summary>
    /// Every unused slit notch gets either a rectangular tongue on its nearest contour segment or a
    /// simple out-and-back stroke at its position.
    /// </summary>
    private void DrawRemainingInlineNotches(IsoPiece piece, HashSet<int> exportedNotches)
    {
        for (int i = 0; i < piece.Notches.Count; i++)
        {
            if (exportedNotches.Contains(i))
                continue;

            var notch = piece.Notches[i];
            if (notch.Type != NotchType.Slit || !Valid(notch.Position))
                continue;

            if (_settings.PltNotchWidthMm > 0.000001 && TryFindProfileInterval(piece, notch, out var startProfile, out var endProfile))
                DrawOpenRectangularNotch(piece, notch, startProfile, endProfile, _settings.PltContourPen, cursorAlreadyAtStart: false);
            else
                DrawInlineNotchDuringContour(piece, notch, notch.Position, cursorAlreadyAtProfilePoint: false);
            // Each notch is followed by a bare pen-up, because these notches are not part of a
            // contour chain.
            _sb.Append("PU;");
            exportedNotches.Add(i);
            SelectPen(_settings.PltContourPen);
        }
    }

    /// <summary>
    /// Cuts one contour segment that is already at worldStart. Notches near it are cut as tongues
    /// in order of their position, then the segment is finished to worldEnd.
    /// </summary>
    private void DrawContourSegmentWithNotches(IsoPiece piece, IsoPoint segmentStart, IsoPoint segmentEnd, Point worldStart, Point worldEnd, HashSet<int> exportedNotches)
    {
        // With no notch pen, the segment is a plain line.
        if (_settings.PltNotchesPen == 0)
        {
            PenDown(worldEnd);
            return;
        }

        // Candidates are unused slit notches whose clamped projection lies within 3 mm of this
        // segment. A notch near a vertex can match two segments, but only the first one to use it
        // marks it.
        var candidates = new List<(int NotchIndex, IsoNotch Notch, double T, IsoPoint Profile)>();
        for (int i = 0; i < piece.Notches.Count; i++)
        {
            if (exportedNotches.Contains(i))
                continue;
            var notch = piece.Notches[i];
            if (notch.Type != NotchType.Slit || !Valid(notch.Position))
                continue;
            if (!TryProjectPointOnSegment(notch.Position, segmentStart, segmentEnd, out var t, out var profile, out var distanceToSegment))
                continue;
            if (distanceToSegment > 3.0)
                continue;
            candidates.Add((i, notch, t, profile));
        }

        var segmentDx = segmentEnd.X - segmentStart.X;
        var segmentDy = segmentEnd.Y - segmentStart.Y;
        var segmentLength = Math.Sqrt(segmentDx * segmentDx + segmentDy * segmentDy);
        // The mouth width comes from the settings and is the same for every notch on the segment.
        var notchWidth = Math.Max(0, _settings.PltNotchWidthMm);
        var current = worldStart;
        var consumedUntilT = 0.0;
        foreach (var candidate in candidates.OrderBy(c => c.T))
        {
            if (notchWidth > 0.000001 && segmentLength > 0.000001)
            {
                // Converts half the notch width to a fraction of the segment. Example: a 20 mm
                // segment and a 2 mm width give 0.05; a notch at t = 0.5 opens at 9 mm and lands
                // at 11 mm.
                var halfWidthT = notchWidth / (2.0 * segmentLength);
                var startT = candidate.T - halfWidthT;
                var endT = candidate.T + halfWidthT;

                // The whole mouth must fit inside the segment and must not start before the end of
                // the previous notch.
                if (startT >= consumedUntilT - 0.000000001 && startT >= 0 && endT <= 1)
                {
                    var opening = Lerp(segmentStart, segmentEnd, startT);
                    var landing = Lerp(segmentStart, segmentEnd, endT);
                    var openingWorld = World(piece, opening);
                    // The contour is cut up to the mouth opening, then the tongue is cut from
                    // there.
                    if (Distance(current, openingWorld) > 0.001)
                        PenDown(openingWorld);

                    DrawOpenRectangularNotch(piece, candidate.Notch, opening, landing, _settings.PltContourPen, cursorAlreadyAtStart: true);
                    exportedNotches.Add(candidate.NotchIndex);
                    // The contour resumes at the landing point, and later notches must lie after
                    // it.
                    current = World(piece, landing);
                    consumedUntilT = endT;
                    continue;
                }
            }

            // Small notches or notches too close to a line extremity can not safely
            // form the rectangular tongue. In that case keep the
            // previous behaviour for this notch: open notch before the contour point,
            // exclude the material tongue, then continue on the contour point.
            if (candidate.T >= consumedUntilT - 0.000000001)
            {
                // Only reached when the notch lies at or after the last consumed position.
                // Otherwise it stays unmarked and a later segment or DrawRemainingInlineNotches
                // can still draw it.
                var profileWorld = World(piece, candidate.Profile);
                if (Distance(current, profileWorld) > 0.001)
                    PenDown(profileWorld);
                DrawInlineNotchDuringContour(piece, candidate.Notch, candidate.Profile, cursorAlreadyAtProfilePoint: true);
                exportedNotches.Add(candidate.NotchIndex);
                current = profileWorld;
                // The point fallback consumes only up to the notch itself, not a full mouth width.
                consumedUntilT = candidate.T;
            }
        }

        // Finishes the segment unless the cursor is already at its end.
        if (Distance(current, worldEnd) > 0.001)
            PenDown(worldEnd);
    }

    private void DrawInlineNotchDuringContour(IsoPiece piece, IsoNotch notch, IsoPoint profilePoint, bool cursorAlreadyAtProfilePoint)
    {
        // On a continuous contour polyline, write one rectangular tongue
        // between two very close profile points.
        // Preferred production rule: a single rectangular interval on the profile.
        if (!cursorAlreadyAtProfilePoint && _settings.PltNotchWidthMm > 0.000001 && TryFindProfileInterval(piece, notch, out var startProfile, out var endProfile))
        {
            DrawOpenRectangularNotch(piece, notch, startProfile, endProfile, _settings.PltContourPen, cursorAlreadyAtStart: false);
            return;
        }

        // The fallback stroke goes from the profile point along the notch vector and back, so the
        // cursor ends where it started and the contour can continue.
        var vector = GetNotchVector(notch);
        var dx = vector.Dx;
        var dy = vector.Dy;
        var a = World(piece, profilePoint);
        var b = new Point(a.X + dx, a.Y + dy);

        SelectPen(_settings.PltContourPen);
        if (!cursorAlreadyAtProfilePoint)
            PenUp(a);
        PenDown(b);
        PenDown(a);
    }

    /// <summary>
    /// Separate-mode notch with the notch pen. Returns false only for non-slit notches or notches
    /// with an invalid position.
    /// </summary>
    private bool DrawNotch(IsoPiece piece, IsoNotch notch)
    {
        if (notch.Type != NotchType.Slit || !Valid(notch.Position)) return false;
        SelectPen(_settings.PltNotchesPen);
        // A rectangular tongue is used when a positive width is set and a contour segment lies
        // within 3 mm.
        if (_settings.PltNotchWidthMm > 0.000001 && TryFindProfileInterval(piece, notch, out var startProfile, out var endProfile))
        {
            DrawOpenRectangularNotch(piece, notch, startProfile, endProfile, _settings.PltNotchesPen, cursorAlreadyAtStart: false);
            _sb.Append("PU;");
            return true;
        }

        var vector = GetNotchVector(notch);
        var dx = vector.Dx;
        var dy = vector.Dy;
        var end = new IsoPoint(notch.Position.X + dx, notch.Position.Y + dy);
        // Otherwise a single line is drawn from the notch position along its vector, with no
        // return stroke.
        PenUp(World(piece, notch.Position)); PenDown(World(piece, end)); _sb.Append("PU;");
        return true;
    }

    /// <summary>
    /// Cuts three sides of a rectangle: out from the first mouth point, across, and back to the
    /// second one, leaving the mouth side uncut. Example: mouth (9,0) to (11,0) with vector (0,5)
    /// gives PD (9,5), (11,5), (11,0).
    /// </summary>
    private void DrawOpenRectangularNotch(IsoPiece piece, IsoNotch notch, IsoPoint startProfile, IsoPoint endProfile, int pen, bool cursorAlreadyAtStart)
    {
        var vector = GetRectangularNotchVector(notch, startProfile, endProfile);
        var a1 = World(piece, startProfile);
        var a2 = World(piece, endProfile);
        var b1 = new Point(a1.X + vector.Dx, a1.Y + vector.Dy);
        var b2 = new Point(a2.X + vector.Dx, a2.Y + vector.Dy);

        SelectPen(pen);
        // Callers that already stand at the first mouth point pass true, which avoids a pen-up
        // that would break the chain.
        if (!cursorAlreadyAtStart)
            PenUp(a1);
        PenDown(b1);
        PenDown(b2);
        PenDown(a2);
    }

    private static bool TryRegularizeNotchMouth(IsoNotch notch, IsoPoint rawStart, IsoPoint rawEnd, double requestedWidth, out IsoPoint startProfile, out IsoPoint endProfile)
    {
        startProfile = new IsoPoint();
        endProfile = new IsoPoint();
        if (!Valid(notch.Position) || !Valid(rawStart) || !Valid(rawEnd))
            return false;

        var segmentDx = rawEnd.X - rawStart.X;
        var segmentDy = rawEnd.Y - rawStart.Y;
        var segmentLength = Math.Sqrt(segmentDx * segmentDx + segmentDy * segmentDy);
        if (!double.IsFinite(segmentLength) || segmentLength <= 0.000001)
            return false;

        segmentDx /= segmentLength;
        segmentDy /= segmentLength;
        var t = (notch.Position.X - rawStart.X) * segmentDx + (notch.Position.Y - rawStart.Y) * segmentDy;
        var mouthCenter = new IsoPoint(rawStart.X + segmentDx * t, rawStart.Y + segmentDy * t);
        var halfWidth = Math.Max(0, requestedWidth) / 2.0;
        if (halfWidth <= 0.000001)
            return false;

        startProfile = new IsoPoint(mouthCenter.X - segmentDx * halfWidth, mouthCenter.Y - segmentDy * halfWidth);
        endProfile = new IsoPoint(mouthCenter.X + segmentDx * halfWidth, mouthCenter.Y + segmentDy * halfWidth);
        return true;
    }

    /// <summary>
    /// Returns the tongue depth vector, perpendicular to the mouth and on the side the notch vector
    /// points to, with the length of the notch vector.
    /// </summary>
    private (double Dx, double Dy) GetRectangularNotchVector(IsoNotch notch, IsoPoint startProfile, IsoPoint endProfile)
    {
        var originalVector = GetNotchVector(notch);
        var desiredLength = Math.Sqrt(originalVector.Dx * originalVector.Dx + originalVector.Dy * originalVector.Dy);
        if (!double.IsFinite(desiredLength) || desiredLength <= 0.000001)
            desiredLength = Math.Max(0.1, _settings.PltNotchLengthMm);

        var segmentDx = endProfile.X - startProfile.X;
        var segmentDy = endProfile.Y - startProfile.Y;
        var segmentLength = Math.Sqrt(segmentDx * segmentDx + segmentDy * segmentDy);
        // A degenerate mouth keeps the raw notch vector.
        if (!double.IsFinite(segmentLength) || segmentLength <= 0.000001)
            return (originalVector.Dx, originalVector.Dy);

        segmentDx /= segmentLength;
        segmentDy /= segmentLength;

        // Rectangular profile tab: move exactly along the line perpendicular
        // to the contour, on the side of the original notch direction.
        var normalX = -segmentDy;
        var normalY = segmentDx;
        // Example: a mouth along +X gives the normal (0,1); a notch vector (0.5,-3) has a negative
        // dot product with it, so the normal is flipped to (0,-1).
        if (normalX * originalVector.Dx + normalY * originalVector.Dy < 0)
        {
            normalX = -normalX;
            normalY = -normalY;
        }

        return (normalX * desiredLength, normalY * desiredLength);
    }

    /// <summary>
    /// Searches every consecutive pair of contour points for the segment nearest the notch. The
    /// mouth is centred on the projection and extends half the width each way along that segment.
    /// </summary>
    private bool TryFindProfileInterval(IsoPiece piece, IsoNotch notch, out IsoPoint startProfile, out IsoPoint endProfile)
    {
        startProfile = new IsoPoint();
        endProfile = new IsoPoint();

        var notchWidth = Math.Max(0, _settings.PltNotchWidthMm);
        if (notchWidth <= 0.000001 || !Valid(notch.Position))
            return false;

        var best = double.PositiveInfinity;
        IsoPoint? bestA = null;
        IsoPoint? bestB = null;
        IsoPoint? bestP = null;

        // Pairs that span a separator point fail Valid and are skipped, so no segment crosses a
        // block gap.
        for (int i = 0; i + 1 < piece.Contour.Count; i++)
        {
            var a = piece.Contour[i];
            var b = piece.Contour[i + 1];
            if (!Valid(a) || !Valid(b))
                continue;
            if (!TryProjectPointOnSegment(notch.Position, a, b, out _, out var p, out var d))
                continue;
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            if (Math.Sqrt(dx * dx + dy * dy) <= 0.000001)
                continue;
            if (d < best)
            {
                best = d;
                bestA = a;
                bestB = b;
                bestP = p;
            }
        }

        // Nothing within 3 mm means no rectangular mouth; the callers then use the simple stroke.
        if (bestA is null || bestB is null || bestP is null || best > 3.0)
            return false;

        if (!TryUnitVector(bestA, bestB, out var ux, out var uy, out _))
            return false;

        var halfWidth = notchWidth / 2.0;
        // The mouth points are not clamped to the segment, so a notch near a vertex gets a mouth
        // that extends past it along the same line.
        startProfile = new IsoPoint(bestP.X - ux * halfWidth, bestP.Y - uy * halfWidth);
        endProfile = new IsoPoint(bestP.X + ux * halfWidth, bestP.Y + uy * halfWidth);
        return true;
    }

    private static bool TryUnitVector(IsoPoint from, IsoPoint to, out double ux, out double uy, out double length)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        length = Math.Sqrt(dx * dx + dy * dy);
        if (!double.IsFinite(length) || length <= 0.000001)
        {
            ux = 0;
            uy = 0;
            return false;
        }
        ux = dx / length;
        uy = dy / length;
        return true;
    }

    private static IsoPoint Lerp(IsoPoint a, IsoPoint b, double t)
        => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// Gives the notch direction in raw mm, rescaled to the configured notch length when that
    /// length is positive.
    /// </summary>
    private (double Dx, double Dy) GetNotchVector(IsoNotch notch)
    {
        double dx, dy;

        // Preferred source: the two points defined in the .ecm/.ecs notch data.
        // The exporter must use this vector; do not recompute it from contour normals.
        if (notch.EndPosition is not null && Valid(notch.EndPosition))
        {
            dx = notch.EndPosition.X - notch.Position.X;
            dy = notch.EndPosition.Y - notch.Position.Y;
        }
        else
        {
            // Fallback only: Angle + Size.
            var angle = notch.AngleDeg * Math.PI / 180.0;
            // In the angle fallback, a size below 0.1 mm is raised to 0.1.
            var size = Math.Max(0.1, notch.Size);
            dx = Math.Cos(angle) * size;
            dy = Math.Sin(angle) * size;
        }

        var length = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length end-position vector falls back to a unit vector along the notch angle.
        if (length <= 0.000001)
        {
            var angle = notch.AngleDeg * Math.PI / 180.0;
            dx = Math.Cos(angle);
            dy = Math.Sin(angle);
            length = 1.0;
        }

        // Keep the original direction and orientation,
        // only change the explicit tongue length.
        var desiredLength = Math.Max(0.0, _settings.PltNotchLengthMm);
        if (desiredLength <= 0.000001)
            return (dx, dy);

        // Example: an end vector (3,4) of length 5 with a 2 mm setting gives (1.2,1.6).
        var scale = desiredLength / length;
        return (dx * scale, dy * scale);
    }

    /// <summary>
    /// Draws every hole of one type as a circle, point or cross using that type's pen, symbol and
    /// diameter.
    /// </summary>
    private void ExportHoles(IsoPiece piece, IsoHoleType type)
    {
        var pen = type == IsoHoleType.Drill ? _settings.PltDrill1Pen : _settings.PltDrill2Pen;
        if (pen == 0) return;
        var symbol = type == IsoHoleType.Drill
            ? AppSettings.NormalizePltHoleSymbol(_settings.PltDrill1Symbol)
            : AppSettings.NormalizePltHoleSymbol(_settings.PltDrill2Symbol);
        var diameter = type == IsoHoleType.Drill ? _settings.PltDrill1DiameterMm : _settings.PltDrill2DiameterMm;
        SelectPen(pen);
        foreach (var h in piece.Holes.Where(h => h.Type == type))
        {
            if (!Valid(h.Center)) continue;
            var c = World(piece, h.Center);
            // The 0.01 mm floor only matters for the Point symbol, which may have a zero diameter
            // and does not use the radius.
            var radius = Math.Max(0.01, diameter) / 2.0;
            if (symbol == "Circle")
            {
                PenUp(c);
                // In HPGL, CI draws a full circle around the current pen position. The radius goes
                // through the same unit conversion as coordinates.
                _sb.Append("CI").Append(Unit(radius)).Append(';');
                _sb.Append("PU;");
                TrackCircle(c, radius);
                // CI draws without a PD, so it is counted by hand, and TrackCircle records its
                // extent.
                _drawingCommands++;
            }
            else if (symbol == "Point")
            {
                // A pen-down at the same point marks a single dot.
                PenUp(c);
                PenDown(c);
                _sb.Append("PU;");
            }
            else // Cross.
            {
                // Any symbol other than Circle or Point is drawn as a cross whose two arms are
                // each one diameter long.
                PenUp(new Point(c.X - radius, c.Y));
                PenDown(new Point(c.X + radius, c.Y));
                PenUp(new Point(c.X, c.Y - radius));
                PenDown(new Point(c.X, c.Y + radius));
                _sb.Append("PU;");
            }
            if (type == IsoHoleType.Drill) _report.Drill1Holes++; else _report.Drill2Holes++;
        }
    }

    private void ExportLabels(IsoPiece piece)
    {
        if (_settings.PltLabelsPen == 0) return;
        SelectPen(_settings.PltLabelsPen);
        foreach (var l in piece.Labels)
        {
            if (!Valid(l.Position)) continue;
            // Mirror text is used only when the main text is blank. Labels that are empty after
            // sanitising are skipped.
            var textToExport = SanitizeText(string.IsNullOrWhiteSpace(l.Text) ? l.MirrorText : l.Text);
            if (textToExport.Length == 0) continue;

            // The Label mode writes native HPGL text; every other mode draws the glyph outlines as
            // strokes.
            var mode = AppSettings.NormalizePltTextMode(_settings.PltTextMode);
            var rendered = mode == "Label"
                ? DrawHpglLabel(piece, l, textToExport)
                : DrawVectorLabel(piece, l, textToExport);
            if (rendered)
                _report.Labels++;
        }
    }

    /// <summary>
    /// Verified Esse Cut Smart2000 native HPGL label syntax:
    /// LB&lt;text&gt;&lt;ETX&gt;. The angle vector is key to preserve label rotation.
    /// The command is executed by the cutter as text, not as vector traces.
    /// </summary>
    private bool DrawHpglLabel(IsoPiece piece, IsoLabel label, string text)
    {
        // The world position is taken as the label centre and then moved to the anchor corner.
        var position = World(piece, label.Position);

        // LB anchors the label at the pen position: start from the corner of the
        // label rectangle centred on the target and keep it inside the declared area.
        double fitAngle = label.AngleDeg * Math.PI / 180.0;
        double ca = Math.Cos(fitAngle);
        double sa = Math.Sin(fitAngle);
        // Width estimate: 5 mm per character, at least 5 mm, with an 8 mm height, matching the SI
        // character cell written below.
        double advance = Math.Max(5.0, text.Length * 5.0);
        const double labelHeight = 8.0;
        // Moves from the centre to the rotated lower-left corner. Example: at 0 degrees, "ABC" is
        // 15 mm wide, so the shift is (-7.5,-4).
        var fitShift = new Point(-ca * advance * 0.5 + sa * labelHeight * 0.5,
                                 -sa * advance * 0.5 - ca * labelHeight * 0.5);
        // The corner is pushed back inside the declared area when the rectangle would stick out.
        var fittedStart = FitRectangleInsideDeclaredArea(
            new Point(position.X + fitShift.X, position.Y + fitShift.Y),
            advance, labelHeight, label.AngleDeg);
        position = fittedStart;

        PenUp(position);
        // DI takes the run and rise of the baseline direction, so cos and sin of the angle set the
        // text rotation.
        _sb.Append("DI")
           .Append(F(Math.Cos(label.AngleDeg * Math.PI / 180.0))).Append(',')
           .Append(F(Math.Sin(label.AngleDeg * Math.PI / 180.0))).Append(';');
        // Small fixed size so typical production labels fit on the intended sheet.
        _sb.Append("SI0.50,0.80;");
        // DT makes ETX the label terminator, which is why SanitizeText strips ETX from the text.
        _sb.Append("DT").Append('\u0003').Append(';');
        _sb.Append("LB").Append(text).Append('\u0003');
        _sb.Append("PU;");
        // LB draws without PD, so the label is counted by hand and its estimated box is tracked.
        _drawingCommands++;
        TrackNativeLabel(position, label.AngleDeg, text);
        return true;
    }

    /// <summary>
    /// Converte un testo in tratti brevi HPGL. Per usare il testo nativo con l'LB reale,
    /// impostare PltTextMode=Label.
    /// </summary>
    private bool DrawVectorLabel(IsoPiece piece, IsoLabel label, string text)
    {
        // Lays out the text with WPF at size 100 and converts the glyph outlines to polylines
        // scaled to the target height.
        var typeface = new Typeface("Arial");
        var formatted = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            100,
            Brushes.Black,
            1.0);

        // Keep the real glyph ink rectangle before the exporter forces a fixed
        // line height. Otherwise thin all-caps labels fill only a fraction of the
        // requested height.
        var glyphs = formatted.BuildGeometry(new Point(0, 0));

        // Scale the glyph ink to an 8 mm target text height.
        const double targetHeightMm = 8.0;

        var glyphBounds = glyphs.Bounds;
        if (glyphBounds.IsEmpty || glyphBounds.Height <= 0.0001)
            return false;

        // Example: ink 70 units tall gives a scale of 8/70, so every glyph coordinate is
        // multiplied by about 0.114.
        var scale = targetHeightMm / glyphBounds.Height;
        var centeredWidth = glyphBounds.Width * scale;
        var centeredHeight = glyphBounds.Height * scale;
        var angleRadians = label.AngleDeg * Math.PI / 180.0;
        var rotationCos = Math.Cos(angleRadians);
        var rotationSin = Math.Sin(angleRadians);

        var position = World(piece, label.Position);

        // Flips WPF's downward Y axis, centres the ink box on the label position and rotates by
        // the label angle.
        Point Transform(Point source)
        {
            var localX = (source.X - glyphBounds.Left) * scale - centeredWidth * 0.5;
            var localY = (glyphBounds.Bottom - source.Y) * scale - centeredHeight * 0.5;
            return new Point(
                position.X + localX * rotationCos - localY * rotationSin,
                position.Y + localX * rotationSin + localY * rotationCos);
        }

        // Convert the label origin to the corner of the glyph ink rectangle
        // before checking it against the declared area.
        var centeredStart = new Point(
            position.X - rotationCos * centeredWidth * 0.5 + rotationSin * centeredHeight * 0.5,
            position.Y - rotationSin * centeredWidth * 0.5 - rotationCos * centeredHeight * 0.5);
        var fittedStart = FitRectangleInsideDeclaredArea(centeredStart, centeredWidth, centeredHeight, label.AngleDeg);
        // Transform captures the position variable itself, so its later calls use this shifted
        // position.
        position = new Point(
            position.X + fittedStart.X - centeredStart.X,
            position.Y + fittedStart.Y - centeredStart.Y);

        var rendered = false;
        // Flattening with a fixed tolerance in glyph units turns curves into line segments, so
        // only polyline and line segments need handling.
        foreach (var figure in glyphs.GetFlattenedPathGeometry(0.8, ToleranceType.Absolute).Figures)
        {
            var points = new List<Point> { figure.StartPoint };
            foreach (var segment in figure.Segments)
            {
                if (segment is PolyLineSegment polyLineSegment)
                    points.AddRange(polyLineSegment.Points);
                else if (segment is LineSegment lineSegment)
                    points.Add(lineSegment.Point);
            }

            if (points.Count < 2) continue;
            PenUp(Transform(points[0]));
            foreach (var p in points.Skip(1))
                PenDown(Transform(p));
            // Closed figures are finished back at their first point.
            if (figure.IsClosed)
                PenDown(Transform(points[0]));
            _sb.Append("PU;");
            rendered = true;
        }
        return rendered;
    }

    private static string SanitizeText(string text)
    {
        // Blank input becomes an empty string, which ExportLabels treats as nothing to draw.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // ETX è il terminatore interno HPGL del comando LB: un ETX nel testo
        // chiuderebbe il comando in anticipo. I caratteri di controllo vanno
        // rimossi o resi spazi visibili.
        return text.Replace("\u0003", "")
                   .Replace("\r", " ")
                   .Replace("\n", " ")
                   .Trim();
    }

    /// <summary>
    /// Normalises the pen number and writes SP only when it differs from the current pen. The state
    /// carries across categories and pieces.
    /// </summary>
    private void SelectPen(int pen)
    {
        pen = AppSettings.NormalizePltPen(pen);
        if (_currentPen == pen) return;
        _sb.Append("SP").Append(pen.ToString(CultureInfo.InvariantCulture)).Append(';');
        _currentPen = pen;
    }

    /// <summary>
    /// Pen-up moves widen the tracked bounds but do not count as drawing commands.
    /// </summary>
    private void PenUp(Point p)
    {
        TrackPoint(p);
        _sb.Append("PU").Append(Coord(p)).Append(';');
    }

    /// <summary>
    /// Each PD is one drawing command for the empty-file check.
    /// </summary>
    private void PenDown(Point p)
    {
        TrackPoint(p);
        _drawingCommands++;
        _sb.Append("PD").Append(Coord(p)).Append(';');
    }

    /// <summary>
    /// Non-finite points are ignored, and the first finite point sets all four bounds.
    /// </summary>
    private void TrackPoint(Point p)
    {
        if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return;
        if (!_hasTrackedBounds)
        {
            _minX = _maxX = p.X;
            _minY = _maxY = p.Y;
            _hasTrackedBounds = true;
            return;
        }
        _minX = Math.Min(_minX, p.X);
        _minY = Math.Min(_minY, p.Y);
        _maxX = Math.Max(_maxX, p.X);
        _maxY = Math.Max(_maxY, p.Y);
    }

    private void TrackCircle(Point center, double radius)
    {
        // A full CI arc starts/ends on the horizontal radius, but the curve
        // can bulge over either edge at the top/right/bottom/left.
        // Track the complete circle box.
        radius = Math.Max(0, radius);
        TrackPoint(new Point(center.X - radius, center.Y - radius));
        TrackPoint(new Point(center.X + radius, center.Y + radius));
    }

    private void TrackNativeLabel(Point origin, double angleDeg, string text)
    {
        // The native LB text is 8 mm high. Production labels are short
        // all-caps, so the character count gives the label advance.
        double advance = Math.Max(5.0, text.Length * 5.0);
        double radians = angleDeg * Math.PI / 180.0;
        double ca = Math.Cos(radians), sa = Math.Sin(radians);
        Point Transform(double x, double y) => new(
            origin.X + x * ca - y * sa,
            origin.Y + x * sa + y * ca);

        // The four corners of the rotated 8 mm text box, starting at its origin.
        TrackPoint(Transform(0, 0));
        TrackPoint(Transform(advance, 0));
        TrackPoint(Transform(advance, 8.0));
        TrackPoint(Transform(0, 8.0));
    }

    /// <summary>
    /// Shifts a rotated rectangle so that its axis-aligned box lies within the raw declared area.
    /// When the area is not set, the start is returned unchanged.
    /// </summary>
    private Point FitRectangleInsideDeclaredArea(Point start, double width, double height, double angleDeg)
    {
        if (_declaredAreaWidthRaw <= 0 || _declaredAreaHeightRaw <= 0)
            return start;

        double radians = angleDeg * Math.PI / 180.0;
        double ca = Math.Cos(radians), sa = Math.Sin(radians);
        Point Transform(double x, double y) => new(
            start.X + x * ca - y * sa,
            start.Y + x * sa + y * ca);

        Point[] corners =
        [
            Transform(0, 0),
            Transform(width, 0),
            Transform(width, height),
            Transform(0, height)
        ];

        double minX = corners.Min(p => p.X), maxX = corners.Max(p => p.X);
        double minY = corners.Min(p => p.Y), maxY = corners.Max(p => p.Y);
        // The low edge wins: when the box is wider than the area, it is placed at 0 and overflows
        // on the far side. Example: area 500, box 490 to 510 gives dx = -10.
        double dx = minX < 0 ? -minX : (maxX > _declaredAreaWidthRaw ? _declaredAreaWidthRaw - maxX : 0);
        double dy = minY < 0 ? -minY : (maxY > _declaredAreaHeightRaw ? _declaredAreaHeightRaw - maxY : 0);
        return new Point(start.X + dx, start.Y + dy);
    }

    /// <summary>
    /// Coordinates are written as integer output units, X first.
    /// </summary>
    private string Coord(Point p) => Unit(p.X) + "," + Unit(p.Y);

    /// <summary>
    /// Example: 12.345 mm at a factor of 40 gives 493.8, rounded to 494; halves round away from
    /// zero.
    /// </summary>
    private string Unit(double mm)
    {
        return Math.Round(mm * _factor, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant culture with up to six decimals, used for the DI direction values.
    /// </summary>
    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Piece offsets move local points into the shared sheet coordinates.
    /// </summary>
    private static Point World(IsoPiece piece, IsoPoint p) => new(p.X + piece.OffsetX, p.Y + piece.OffsetY);

    /// <summary>
    /// Any null or non-finite point fails this check, which also detects separator points.
    /// </summary>
    private static bool Valid(IsoPoint? p) => p is not null && double.IsFinite(p.X) && double.IsFinite(p.Y);

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// Splits the contour at invalid points and drops runs of fewer than two points. Example: P0,
    /// P1, NaN, P3, NaN, P5, P6, P7 gives the blocks [0,1] and [5,6,7]; the lone point 3 is
    /// dropped.
    /// </summary>
    private static List<List<int>> BuildContourBlocks(IsoPiece piece)
    {
        var blocks = new List<List<int>>();
        var current = new List<int>();
        for (int i = 0; i < piece.Contour.Count; i++)
        {
            if (!Valid(piece.Contour[i]))
            {
                if (current.Count > 1) blocks.Add(current);
                current = new List<int>();
                continue;
            }
            current.Add(i);
        }
        if (current.Count > 1) blocks.Add(current);
        return blocks;
    }

    /// <summary>
    /// Splits the blocks into one main outline component and internal components. A single block is
    /// always the main outline.
    /// </summary>
    private static ContourClassification ClassifyContourBlocks(IsoPiece piece)
    {
        var result = new ContourClassification();
        var allBlocks = BuildContourBlocks(piece);
        if (allBlocks.Count == 0)
            return result;

        if (allBlocks.Count == 1)
        {
            result.MainBlocks.Add(allBlocks[0]);
            return result;
        }

        // Bisogna distinguere la macro-sagoma principale dalle forme
        // interne dello stesso pezzo, anche quando sono continue o tangenti
        // alla sagoma. Regola: scegliere come principale il percorso con
        // bounding box piu' ampio; per parita' quello piu' lungo.
        var components = BuildNotchConnectedComponents(piece, allBlocks);
        // The component with the largest bounding box is the outline; all others become internal
        // lines.
        int mainComponentIndex = FindMainContourComponent(piece, allBlocks, components);

        for (int c = 0; c < components.Count; c++)
        {
            // Blocks inside a component stay in contour index order.
            foreach (var blockIndex in components[c].OrderBy(i => allBlocks[i][0]))
            {
                if (c == mainComponentIndex)
                    result.MainBlocks.Add(allBlocks[blockIndex]);
                else
                    result.InternalBlocks.Add(allBlocks[blockIndex]);
            }
        }

        return result;
    }

    /// <summary>
    /// Raggruppa in percorsi principali, blocchi che restano continui quando
    /// una tacca viene immaginata aperta.
    /// </summary>
    private static List<List<int>> BuildNotchConnectedComponents(IsoPiece piece, List<List<int>> blocks)
    {
        var result = new List<List<int>>();
        if (blocks.Count == 0)
            return result;

        var current = new List<int> { 0 };
        // Only neighbours in contour order are compared, and the last block is never joined to the
        // first.
        for (int i = 1; i < blocks.Count; i++)
        {
            if (BlocksAreSequentialContinuation(piece, blocks[i - 1], blocks[i]))
            {
                current.Add(i);
            }
            else
            {
                result.Add(current);
                current = new List<int> { i };
            }
        }
        result.Add(current);
        return result;
    }

    /// <summary>
    /// Two blocks continue each other when the gap is at most 0.25 mm, or when a slit notch lies
    /// within 5 mm of both gap ends.
    /// </summary>
    private static bool BlocksAreSequentialContinuation(IsoPiece piece, List<int> previous, List<int> next)
    {
        if (previous.Count == 0 || next.Count == 0) return false;
        // The callers pass blocks built by BuildContourBlocks, so these indexes are in range.
        var previousEnd = piece.Contour[previous[previous.Count - 1]];
        var nextStart = piece.Contour[next[0]];
        if (!Valid(previousEnd) || !Valid(nextStart))
            return false;

        // Continuita' vera.
        if (PointDistance(previousEnd, nextStart) <= 0.25)
            return true;

        // Apertura geometrica di una tacca: il contorno prosegue
        // virtualmente attraverso la posizione dell'intaglio.
        foreach (var notch in piece.Notches)
        {
            if (notch.Type != NotchType.Slit || !Valid(notch.Position)) continue;
            if (PointDistance(notch.Position, previousEnd) <= 5.0 &&
                PointDistance(notch.Position, nextStart) <= 5.0)
                return true;
        }

        return false;
    }

    private static double PointDistance(IsoPoint a, IsoPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Scores each component by the area of its bounding box, then by path length, then by point
    /// count, with a tiny tolerance for equal values.
    /// </summary>
    private static int FindMainContourComponent(IsoPiece piece, List<List<int>> blocks, List<List<int>> components)
    {
        int bestComponent = 0;
        double bestArea = double.NegativeInfinity;
        double bestPathLength = double.NegativeInfinity;
        int bestPointCount = -1;

        for (int c = 0; c < components.Count; c++)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            double pathLength = 0;
            int pointCount = 0;

            foreach (var blockIndex in components[c])
            {
                var block = blocks[blockIndex];
                pointCount += block.Count;
                for (int i = 0; i < block.Count; i++)
                {
                    var p = piece.Contour[block[i]];
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);

                    if (i > 0)
                    {
                        var previous = piece.Contour[block[i - 1]];
                        var dx = p.X - previous.X;
                        var dy = p.Y - previous.Y;
                        pathLength += Math.Sqrt(dx * dx + dy * dy);
                    }
                }
            }

            var width = Math.Max(0, maxX - minX);
            var height = Math.Max(0, maxY - minY);
            var area = width * height;
            // A later component must be strictly better to win, so full ties keep the first one.
            if (area > bestArea + 0.000000001 ||
                (Math.Abs(area - bestArea) <= 0.000000001 && pathLength > bestPathLength + 0.000000001) ||
                (Math.Abs(area - bestArea) <= 0.000000001 && Math.Abs(pathLength - bestPathLength) <= 0.000000001 && pointCount > bestPointCount))
            {
                bestComponent = c;
                bestArea = area;
                bestPathLength = pathLength;
                bestPointCount = pointCount;
            }
        }

        return bestComponent;
    }

    /// <summary>
    /// Rotates the block list so the block containing the start point comes first. Example:
    /// [B0,B1,B2] with the start in B1 gives [B1,B2,B0].
    /// </summary>
    private static List<List<int>> OrderMainBlocksFromStartPoint(List<List<int>> blocks, int startPointIndex)
    {
        if (blocks.Count <= 1)
            return blocks.ToList();

        var containingBlock = blocks.FindIndex(b => b.Contains(startPointIndex));
        // When no block holds the start point, or it is already in the first block, a copy is
        // returned in the original order.
        if (containingBlock <= 0)
            return blocks.ToList();

        return blocks.Skip(containingBlock).Concat(blocks.Take(containingBlock)).ToList();
    }

    private static bool PointsClose(IsoPoint a, IsoPoint b, double toleranceMm)
    {
        if (!Valid(a) || !Valid(b)) return false;
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return dx * dx + dy * dy <= toleranceMm * toleranceMm;
    }

    /// <summary>
    /// Projects onto the segment, not the infinite line. Fails for a near-zero-length segment and
    /// then reports a MaxValue distance.
    /// </summary>
    private static bool TryProjectPointOnSegment(IsoPoint point, IsoPoint segmentStart, IsoPoint segmentEnd, out double t, out IsoPoint projected, out double distance)
    {
        var dx = segmentEnd.X - segmentStart.X;
        var dy = segmentEnd.Y - segmentStart.Y;
        var lenSq = dx * dx + dy * dy;
        if (!double.IsFinite(lenSq) || lenSq < 0.000000000001)
        {
            t = 0;
            projected = segmentStart;
            distance = double.MaxValue;
            return false;
        }

        t = ((point.X - segmentStart.X) * dx + (point.Y - segmentStart.Y) * dy) / lenSq;
        // Clamping makes the distance the one to the nearest end point when the projection falls
        // outside. Example: a point beyond the end gives t = 1.
        t = Math.Clamp(t, 0.0, 1.0);
        projected = new IsoPoint(segmentStart.X + t * dx, segmentStart.Y + t * dy);
        var ex = point.X - projected.X;
        var ey = point.Y - projected.Y;
        distance = Math.Sqrt(ex * ex + ey * ey);
        return true;
    }

    /// <summary>
    /// Holds the notch chosen for one junction and the two contour points where its mouth opens and
    /// lands.
    /// </summary>
    private sealed class JunctionNotchPlan
    {
        public int NotchIndex { get; init; }
        public IsoNotch Notch { get; init; } = new();
        public IsoPoint StartProfile { get; init; } = new();
        public IsoPoint EndProfile { get; init; } = new();
    }

    /// <summary>
    /// Main blocks form the outline; internal blocks are drawn as internal lines.
    /// </summary>
    private sealed class ContourClassification
    {
        public List<List<int>> MainBlocks { get; } = new();
        public List<List<int>> InternalBlocks { get; } = new();
    }
}
