/*
 * Builds the printable page and redraws the interactive canvas. For printing, BuildA4PrintVisual
 * draws a white page with an info side panel, a framed drawing area and every piece not parked on
 * the shelf, fitted and centred. RenderVisualToJpegBytes rasterises that visual, and
 * WriteSinglePageImagePdf wraps the JPEG into a one-page PDF. On screen, Redraw draws at once,
 * while RequestInteractiveRedraw only flags work that the timer tick passes to RedrawCore, so
 * bursts of requests collapse into one frame. RedrawCore rebuilds the canvas children, culls
 * pieces outside the view and calls DrawRulers only when asked, which skips work when zoom, pan
 * and size are unchanged.
 */
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Pen = System.Windows.Media.Pen;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using DrawingContext = System.Windows.Media.DrawingContext;
using DashStyles = System.Windows.Media.DashStyles;
using FormattedText = System.Windows.Media.FormattedText;
using Typeface = System.Windows.Media.Typeface;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using FlowDirection = System.Windows.FlowDirection;

namespace PriveVia;

public partial class MainWindow
{
    private static byte[] RenderVisualToJpegBytes(System.Windows.Media.Visual visual, double width, double height, int dpi)
    {
        // Converts device-independent size to pixels at the requested dpi, rounding up and never
        // below 1; for example 794 units at 300 dpi gives 794 * 300 / 96 = 2481.25, so 2482
        // pixels.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * dpi / 96.0));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * dpi / 96.0));
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // The visual is rendered at the same dpi it was sized for, so it fills the bitmap exactly;
        // quality 90 trades file size against sharpness of thin lines.
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var ms = new System.IO.MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static void WriteSinglePageImagePdf(string fileName, byte[] jpegBytes, double pageWidthPt, double pageHeightPt)
    {
        // An empty buffer would give a PDF with no image, so it fails early instead.
        if (jpegBytes == null || jpegBytes.Length == 0)
        {
            throw new InvalidOperationException("JPEG report image is empty.");
        }

        int imageWidth, imageHeight;
        // The JPEG is decoded only to read its pixel size, which the image XObject header must
        // declare.
        using (var ms = new System.IO.MemoryStream(jpegBytes, writable: false))
        {
            var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(ms, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            imageWidth = decoder.Frames[0].PixelWidth;
            imageHeight = decoder.Frames[0].PixelHeight;
        }

        var offsets = new List<long>();
        using var fs = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
        // Slot 0 is a placeholder so that offsets[n] holds the byte position of object n, matching
        // the xref table below.
        offsets.Add(0);
        void WriteAscii(string text) { var b = System.Text.Encoding.ASCII.GetBytes(text); fs.Write(b, 0, b.Length); }
        // Records where each object starts before writing its header, because the xref table needs
        // the exact byte offset of every "n 0 obj" line.
        void BeginObject(int number) { offsets.Add(fs.Position); WriteAscii(number.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 obj\n"); }
        void EndObject() { WriteAscii("\nendobj\n"); }

        WriteAscii("%PDF-1.4\n%âãÏÓ\n");
        BeginObject(1);
        WriteAscii("<< /Type /Catalog /Pages 2 0 R >>");
        EndObject();
        BeginObject(2);
        WriteAscii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        EndObject();
        BeginObject(3);
        WriteAscii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {FormatInvariantNumber(pageWidthPt)} {FormatInvariantNumber(pageHeightPt)}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>");
        EndObject();
        BeginObject(4);
        // DCTDecode lets the JPEG bytes go into the stream unchanged, and /Length must equal their
        // exact count.
        WriteAscii($"<< /Type /XObject /Subtype /Image /Width {imageWidth} /Height {imageHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpegBytes.Length} >>\nstream\n");
        fs.Write(jpegBytes, 0, jpegBytes.Length);
        WriteAscii("\nendstream");
        EndObject();
        // An image XObject occupies a 1x1 unit square, so the cm matrix scales it to the full page
        // width and height before Do paints it.
        var content = $"q\n{FormatInvariantNumber(pageWidthPt)} 0 0 {FormatInvariantNumber(pageHeightPt)} 0 0 cm\n/Im0 Do\nQ\n";
        var contentBytes = System.Text.Encoding.ASCII.GetBytes(content);
        BeginObject(5);
        WriteAscii($"<< /Length {contentBytes.Length} >>\nstream\n");
        fs.Write(contentBytes, 0, contentBytes.Length);
        WriteAscii("endstream");
        EndObject();
        // The xref position is taken before writing the table, since startxref must point at the
        // "xref" keyword.
        var xrefPos = fs.Position;
        WriteAscii("xref\n0 6\n");
        WriteAscii("0000000000 65535 f \n");
        // Each entry is exactly 20 bytes (10-digit offset, space, 5-digit generation, space, n,
        // space, newline), as the fixed-width xref format requires.
        for (int i = 1; i <= 5; i++) WriteAscii(offsets[i].ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
        WriteAscii("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n" + xrefPos.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    /// <summary>
    /// Rejects NaN and infinite coordinates, which would otherwise give lines that cannot be drawn
    /// or lie far outside the page.
    /// </summary>
    private static bool IsValidPoint(IsoPoint p)
    {
        return !double.IsNaN(p.X) && !double.IsNaN(p.Y)
            && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
    }

    private System.Windows.Media.DrawingVisual BuildA4PrintVisual(double pageWidth, double pageHeight)
    {
        var drawingVisual = new System.Windows.Media.DrawingVisual();
        using (System.Windows.Media.DrawingContext dc = drawingVisual.RenderOpen())
        {
            // The white fill keeps the rendered JPEG white instead of showing transparent pixels,
            // which Pbgra32 starts with.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, pageWidth, pageHeight));

            const double margin = 32;
            const double sidePanelWidth = 150;
            const double sidePanelGap = 14;
            // The drawing area keeps a 32-unit margin and leaves room on the right for the side
            // panel and its gap; each side is at least 100.
            var drawingArea = new Rect(
                margin,
                margin,
                Math.Max(100, pageWidth - (margin * 2) - sidePanelWidth - sidePanelGap),
                Math.Max(100, pageHeight - (margin * 2)));
            var sideArea = new Rect(drawingArea.Right + sidePanelGap, margin, sidePanelWidth, drawingArea.Height);
            // The panel and frame are drawn before the empty checks, so a page with no document or
            // no pieces still carries them.
            DrawPrintSidePanel(dc, sideArea);
            DrawPrintBorder(dc, drawingArea);

            if (_doc == null || _doc.Pieces.Count == 0)
            {
                return drawingVisual;
            }

            var bounds = GetPrintDocumentBounds();
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return drawingVisual;
            }

            // Uses the tighter of the two axis ratios so the whole drawing fits, then keeps 94% of
            // it as breathing room; for example a 566 x 1059 area and 1000 x 500 bounds give
            // min(0.566, 2.118) * 0.94 ≈ 0.532.
            double scale = Math.Min(drawingArea.Width / bounds.Width, drawingArea.Height / bounds.Height);
            scale *= 0.94;
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
            {
                scale = 1;
            }

            double drawingWidth = bounds.Width * scale;
            double drawingHeight = bounds.Height * scale;
            // Centres the scaled drawing in the area by splitting the leftover space evenly on
            // both sides.
            double offsetX = drawingArea.Left + ((drawingArea.Width - drawingWidth) / 2);
            double offsetY = drawingArea.Top + ((drawingArea.Height - drawingHeight) / 2);

            // Maps world coordinates to page points and flips Y, so the world's largest Y
            // (bounds.Bottom) lands at the top of the drawing; a point at bounds.Left,
            // bounds.Bottom maps to offsetX, offsetY.
            Point Map(double x, double y)
            {
                return new Point(
                    offsetX + ((x - bounds.Left) * scale),
                    offsetY + ((bounds.Bottom - y) * scale));
            }

            DrawPrintPlacementArea(dc, Map, scale);

            // Pieces on the parking shelf are left off the print, matching GetPrintDocumentBounds
            // so the fit is computed from the same set.
            foreach (var piece in _doc.Pieces.Where(p => !_parkingShelfPieces.Contains(p)))
            {
                DrawPrintPiece(dc, piece, Map, scale);
            }

            DrawPrintInfo(dc, drawingArea, bounds, scale);
        }

        return drawingVisual;
    }

    /// <summary>
    /// Unites the bounds of every printed piece with the placement area, so the print shows the
    /// whole area even when pieces fill only part of it.
    /// </summary>
    private Rect GetPrintDocumentBounds()
    {
        if (_doc == null)
        {
            return Rect.Empty;
        }

        Rect bounds = Rect.Empty;
        foreach (var piece in _doc.Pieces.Where(p => !_parkingShelfPieces.Contains(p)))
        {
            var pieceBounds = piece.Bounds;
            // Empty piece bounds are skipped, since a union with Rect.Empty would not give the
            // intended result.
            if (pieceBounds.IsEmpty)
            {
                continue;
            }
            if (bounds.IsEmpty)
            {
                bounds = pieceBounds;
            }
            else
            {
                bounds.Union(pieceBounds);
            }
        }

        if (_doc.PlacementArea.WidthMm > 0 && _doc.PlacementArea.HeightMm > 0)
        {
            var areaBounds = new Rect(
                _doc.PlacementArea.OriginX,
                _doc.PlacementArea.OriginY,
                _doc.PlacementArea.WidthMm,
                _doc.PlacementArea.HeightMm);
            if (bounds.IsEmpty)
            {
                bounds = areaBounds;
            }
            else
            {
                bounds.Union(areaBounds);
            }
        }

        return bounds;
    }

    private void DrawPrintPiece(DrawingContext dc, IsoPiece piece, Func<double, double, Point> map, double scale)
    {
        // Widths are in page units and are not multiplied by scale, so lines keep the same
        // thickness at any zoom.
        var lines = new Pen(Brushes.Black, 0.8);
        var disabled = new Pen(Brushes.Gray, 0.8) { DashStyle = DashStyles.Dash };
        var notch = new Pen(Brushes.DarkRed, 0.9);
        var hole = new Pen(Brushes.Black, 0.8);

        // Draws each pair of consecutive contour points; a closing segment appears only if the
        // contour repeats its first point at the end.
        for (int i = 1; i < piece.Contour.Count; i++)
        {
            IsoPoint a = piece.Contour[i - 1];
            IsoPoint b = piece.Contour[i];
            // A segment is skipped when either end is invalid, so one bad point drops its two
            // neighbouring segments and nothing else.
            if (!IsValidPoint(a) || !IsValidPoint(b))
            {
                continue;
            }

            // Segment numbers start at 0 for the pair (0, 1), which is why i - 1 is checked.
            bool isDisabled = piece.DisabledSegmentIndexes.Contains(i - 1);
            var p1 = map(a.X + piece.OffsetX, a.Y + piece.OffsetY);
            var p2 = map(b.X + piece.OffsetX, b.Y + piece.OffsetY);
            dc.DrawLine(isDisabled ? disabled : lines, p1, p2);
        }

        foreach (var item in piece.Notches)
        {
            DrawPrintNotch(dc, piece, item, map, notch);
        }

        foreach (var item in piece.Holes)
        {
            var p = map(item.Center.X + piece.OffsetX, item.Center.Y + piece.OffsetY);
            // The radius follows the scaled diameter but never drops below 2 units, so small holes
            // stay visible; a 3 mm hole at scale 0.5 gives 0.75, printed as 2.
            double r = Math.Max(2, item.Diameter * 0.5 * scale);
            dc.DrawEllipse(null, hole, p, r, r);
        }

        var bounds = piece.Bounds;
        if (!bounds.IsEmpty)
        {
            // The label is taken from piece.Bounds as is, without adding the piece offset, and
            // sits 14 units above the mapped top-left corner.
            var label = map(bounds.Left, bounds.Bottom);
            DrawPrintText(dc, piece.Name, label.X, label.Y - 14, 8, Brushes.Black, FontWeights.Normal);
        }
    }

    private void DrawPrintNotch(DrawingContext dc, IsoPiece piece, IsoNotch notch, Func<double, double, Point> map, Pen pen)
    {
        if (notch.Position == null || !IsValidPoint(notch.Position))
        {
            return;
        }

        var p = map(notch.Position.X + piece.OffsetX, notch.Position.Y + piece.OffsetY);
        // A notch with a valid end point is drawn as a straight line between its two points.
        if (notch.EndPosition != null && IsValidPoint(notch.EndPosition))
        {
            var p2 = map(notch.EndPosition.X + piece.OffsetX, notch.EndPosition.Y + piece.OffsetY);
            dc.DrawLine(pen, p, p2);
            return;
        }

        // Otherwise it is a cross with arms sized in page units, not scaled; Size 10 gives a
        // 10-unit cross, Size 2 gets raised to 4.
        double length = Math.Max(4, notch.Size);
        dc.DrawLine(pen, new Point(p.X - (length / 2), p.Y), new Point(p.X + (length / 2), p.Y));
        dc.DrawLine(pen, new Point(p.X, p.Y - (length / 2)), new Point(p.X, p.Y + (length / 2)));
    }

    private void DrawPrintPlacementArea(DrawingContext dc, Func<double, double, Point> map, double scale)
    {
        if (_doc == null || _doc.PlacementArea.WidthMm <= 0 || _doc.PlacementArea.HeightMm <= 0)
        {
            return;
        }

        var area = _doc.PlacementArea;
        var a = map(area.OriginX, area.OriginY);
        var b = map(area.OriginX + area.WidthMm, area.OriginY + area.HeightMm);
        // Min and Abs normalise the rectangle because the Y flip in map makes b lie above a on the
        // page.
        var rect = new Rect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        var pen = new Pen(Brushes.LightGray, 0.6) { DashStyle = DashStyles.Dash };
        dc.DrawRectangle(null, pen, rect);
    }

    private void DrawPrintSidePanel(DrawingContext dc, Rect sideArea)
    {
        dc.DrawRectangle(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 248, 248)),
            new Pen(Brushes.LightGray, 0.8),
            sideArea);

        double y = sideArea.Top + 14;

        // If the embedded icon cannot be loaded the panel is drawn without it, and the text starts
        // 72 units higher.
        try
        {
            var logo = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/CyvaZo.ico", UriKind.Absolute));
            dc.DrawImage(logo, new Rect(sideArea.Left + 45, y, 60, 60));
            y += 72;
        }
        catch
        {
        }

        DrawPrintText(dc, "PriveVia", sideArea.Left + 14, y, 15, Brushes.Black, FontWeights.Bold);
        y += 26;
        DrawPrintText(dc, "www.cyvazo.example", sideArea.Left + 14, y, 10, Brushes.Black, FontWeights.Normal);
        y += 32;

        DrawPrintText(dc, LocalizationService.T("Documento"), sideArea.Left + 14, y, 10, Brushes.Black, FontWeights.Bold);
        y += 18;
        var sourcePath = _doc?.SourcePath;
        // Only the file name is shown, not the folder, and "-" marks a document with no source
        // path.
        string fileName = string.IsNullOrWhiteSpace(sourcePath)
            ? "-"
            : System.IO.Path.GetFileName(sourcePath);
        // maxWidth keeps a 14-unit inset on both sides and lets long names wrap inside the panel.
        DrawPrintText(dc, fileName, sideArea.Left + 14, y, 8, Brushes.DimGray, FontWeights.Normal, maxWidth: sideArea.Width - 28);
        y += 34;

        DrawPrintText(dc, LocalizationService.T("Data stampa"), sideArea.Left + 14, y, 10, Brushes.Black, FontWeights.Bold);
        y += 18;
        DrawPrintText(
            dc,
            DateTime.Now.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            sideArea.Left + 14,
            y,
            8,
            Brushes.DimGray,
            FontWeights.Normal,
            maxWidth: sideArea.Width - 28);
        y += 34;

        DrawPrintText(dc, LocalizationService.T("Pezzi"), sideArea.Left + 14, y, 10, Brushes.Black, FontWeights.Bold);
        y += 18;
        DrawPrintText(dc, (_doc?.Pieces.Count ?? 0).ToString(System.Globalization.CultureInfo.CurrentCulture), sideArea.Left + 14, y, 9, Brushes.DimGray, FontWeights.Normal);
        y += 34;

        DrawPrintText(dc, LocalizationService.T("Tessuto"), sideArea.Left + 14, y, 10, Brushes.Black, FontWeights.Bold);
        y += 18;
        string tissueLength = "-";
        string tissueWidth = "-";
        // Both sizes are shown only when the placement area has a positive width and height;
        // otherwise both stay "-".
        if (_doc?.PlacementArea != null && _doc.PlacementArea.WidthMm > 0 && _doc.PlacementArea.HeightMm > 0)
        {
            tissueLength = FormatPrintMm(_doc.PlacementArea.WidthMm);
            tissueWidth = FormatPrintMm(_doc.PlacementArea.HeightMm);
        }
        DrawPrintText(dc, LocalizationService.T("Lunghezza tessuto") + ": " + tissueLength, sideArea.Left + 14, y, 8, Brushes.DimGray, FontWeights.Normal, maxWidth: sideArea.Width - 28);
        y += 16;
        DrawPrintText(dc, LocalizationService.T("Altezza tessuto") + ": " + tissueWidth, sideArea.Left + 14, y, 8, Brushes.DimGray, FontWeights.Normal, maxWidth: sideArea.Width - 28);
        y += 34;

        string licenseHolderName = _settings?.LicenseHolderName?.Trim() ?? string.Empty;
        string logoPath = _settings?.CompanyLogoPath?.Trim() ?? string.Empty;
        // The license section appears when there is a holder name, a logo path or both; the y step
        // after the name keeps the logo from overlapping it.
        if (!string.IsNullOrWhiteSpace(licenseHolderName) || !string.IsNullOrWhiteSpace(logoPath))
        {
            DrawPrintText(dc, LocalizationService.T("Licenza"), sideArea.Left + 14, y, 10, Brushes.Black, FontWeights.Bold);
            y += 18;

            if (!string.IsNullOrWhiteSpace(licenseHolderName))
            {
                DrawPrintText(dc, licenseHolderName, sideArea.Left + 14, y, 8, Brushes.DimGray, FontWeights.Normal, maxWidth: sideArea.Width - 28);
                y += 22;
            }
            if (!string.IsNullOrWhiteSpace(logoPath))
            {
                DrawPrintCompanyLogo(dc, logoPath, sideArea.Left + 14, y, sideArea.Width - 28, 54);
            }
        }
    }

    // Carica un'immagine logo per la stampa: OnLoad per non tenere il file
    // aperto, Freeze() per renderla immutabile. Se il percorso non esiste o
    // il file non e' un'immagine valida, non disegna nulla (try/catch).
    private static void DrawPrintCompanyLogo(DrawingContext dc, string logoPath, double x, double y, double maxWidth, double maxHeight)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(logoPath) || !File.Exists(logoPath))
            {
                return;
            }
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(logoPath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();

            double width = bitmap.PixelWidth;
            double height = bitmap.PixelHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            // Fits the logo inside the box while keeping its aspect ratio; a 600 x 200 pixel image
            // in 122 x 54 gives min(0.203, 0.27), so about 122 x 40.7.
            double scale = Math.Min(maxWidth / width, maxHeight / height);
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0)
            {
                scale = 1;
            }
            dc.DrawImage(bitmap, new Rect(x, y, width * scale, height * scale));
        }
        catch
        {
            // Logo non valido o illeggibile: stampa senza, senza bloccare il report.
        }
    }

    private static string FormatPrintMm(double value)
    {
        // Prints at most one decimal in the current culture, so 1234.56 becomes "1234.6 mm" and
        // 500 becomes "500 mm".
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.#} mm", value);
    }

    private void DrawPrintBorder(DrawingContext dc, Rect rect)
    {
        dc.DrawRectangle(null, new Pen(Brushes.Black, 0.8), rect);
    }

    private void DrawPrintInfo(DrawingContext dc, Rect drawingArea, Rect bounds, double scale)
    {
        // 96 / 25.4 is the number of device-independent units per millimetre, so dividing it by
        // the page scale gives the print ratio when world units are millimetres; scale 0.532
        // prints about 1:7.1.
        string info = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            "{0}: {1:0.#} x {2:0.#} mm   |   {3}: 1:{4:0.##}",
            LocalizationService.T("Dimensioni"),
            bounds.Width,
            bounds.Height,
            LocalizationService.T("Scala stampa"),
            scale <= 0 ? 1 : (96.0 / 25.4) / scale);
        // The line sits 18 units above the bottom of the frame, inside the border, and wraps
        // within its width less 6 on each side.
        DrawPrintText(
            dc,
            info,
            drawingArea.Left + 6,
            drawingArea.Bottom - 18,
            8,
            Brushes.DimGray,
            FontWeights.Normal,
            maxWidth: drawingArea.Width - 12);
    }

    private static void DrawPrintText(DrawingContext dc, string text, double x, double y, double size, Brush brush, FontWeight weight, double maxWidth = 0)
    {
        // Text is measured with the main window's DPI, so Application.Current.MainWindow must
        // exist when printing.
        var ft = new FormattedText(
            text ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            VisualTreeHelper.GetDpi(System.Windows.Application.Current.MainWindow).PixelsPerDip);
        if (maxWidth > 0)
        {
            ft.MaxTextWidth = maxWidth;
        }
        dc.DrawText(ft, new Point(x, y));
    }

    private void DrawRulers()
    {
        if (TopRulerCanvas == null || LeftRulerCanvas == null)
        {
            return;
        }

        double topWidth = TopRulerCanvas.ActualWidth;
        double leftHeight = LeftRulerCanvas.ActualHeight;
        if (topWidth <= 0 || leftHeight <= 0)
        {
            // A canvas with no size cannot show ticks; clearing it and marking the cache invalid
            // makes the next sized pass redraw.
            TopRulerCanvas.Children.Clear();
            LeftRulerCanvas.Children.Clear();
            _rulerVisualCacheValid = false;
            return;
        }

        // Cache: stessa trasformazione/dimensioni dell'ultimo disegno (tipico
        // frame interattivo che non tocca lo zoom, es. DragOver del file o
        // piccolo jitter del mouse nel canvas) - niente da ridisegnare.
        if (_rulerVisualCacheValid
            && _rulerVisualCacheScale == _scale
            && _rulerVisualCachePanX == _panX
            && _rulerVisualCachePanY == _panY
            && _rulerVisualCacheTopWidth == topWidth
            && _rulerVisualCacheLeftHeight == leftHeight)
        {
            return;
        }
        // The cache is marked invalid before any drawing, so it becomes valid again only after a
        // full redraw below.
        _rulerVisualCacheValid = false;

        TopRulerCanvas.Children.Clear();
        LeftRulerCanvas.Children.Clear();

        double step;
        // The more zoomed in the view is (higher _scale), the finer the step; _scale 3 gives a
        // tick every 50 world units.
        if (_scale > 8) step = 10;
        else if (_scale > 4) step = 20;
        else if (_scale > 2) step = 50;
        else if (_scale > 0.8) step = 100;
        else if (_scale > 0.3) step = 200;
        else step = 500;

        Brush lineBrush = RulerLineBrush;
        Brush textBrush = Brushes.LightGray;

        // Righello superiore
        double xMinWorld = ScreenToWorld(new Point(0, 0)).X;
        double xMaxWorld = ScreenToWorld(new Point(topWidth, 0)).X;
        // Starts at the multiple of step at or left of the visible edge and runs one step past the
        // right edge so partly visible ticks still appear; xMin -37 with step 50 starts at -50.
        for (double x = Math.Floor(xMinWorld / step) * step; x <= xMaxWorld + step; x += step)
        {
            double screenX = WorldToScreen(new Point(x, 0)).X;
            var line = new Line
            {
                X1 = screenX,
                X2 = screenX,
                Y1 = 24,
                Y2 = 10,
                Stroke = lineBrush,
                StrokeThickness = 1
            };
            TopRulerCanvas.Children.Add(line);

            var txt = new TextBlock
            {
                Text = ((int)x).ToString(),
                Foreground = textBrush,
                FontSize = 10
            };
            Canvas.SetLeft(txt, screenX + 2);
            Canvas.SetTop(txt, 0);
            TopRulerCanvas.Children.Add(txt);
        }

        // Righello sinistro
        double yMinWorld = ScreenToWorld(new Point(0, 0)).Y;
        double yMaxWorld = ScreenToWorld(new Point(0, leftHeight)).Y;
        // Counts down from the top: the loop expects the world Y at the top of the canvas to be
        // the larger value, consistent with the flipped Y axis.
        for (double yy = Math.Ceiling(yMinWorld / step) * step; yy >= yMaxWorld - step; yy -= step)
        {
            double screenY = WorldToScreen(new Point(0, yy)).Y;
            var line = new Line
            {
                X1 = 36,
                X2 = 20,
                Y1 = screenY,
                Y2 = screenY,
                Stroke = lineBrush,
                StrokeThickness = 1
            };
            LeftRulerCanvas.Children.Add(line);

            var txt = new TextBlock
            {
                Text = ((int)yy).ToString(),
                Foreground = textBrush,
                FontSize = 10
            };
            Canvas.SetLeft(txt, 2);
            // Shifting the label up by 8 roughly centres its text on the tick line.
            Canvas.SetTop(txt, screenY - 8);
            LeftRulerCanvas.Children.Add(txt);
        }

        // These values describe what is now on the rulers, so the equality check at the top can
        // skip the next identical request.
        _rulerVisualCacheScale = _scale;
        _rulerVisualCachePanX = _panX;
        _rulerVisualCachePanY = _panY;
        _rulerVisualCacheTopWidth = topWidth;
        _rulerVisualCacheLeftHeight = leftHeight;
        _rulerVisualCacheValid = true;
    }

    private void Redraw()
    {
        // Clearing the pending flags and stopping the timer keeps a queued tick from redrawing the
        // same frame again just after this full redraw.
        _interactiveRedrawPending = false;
        _interactiveRedrawNeedsRulers = false;
        _interactiveRedrawTimer?.Stop();
        RedrawCore(redrawRulers: true);
    }

    private void RequestInteractiveRedraw(bool redrawRulers = false)
    {
        _interactiveRedrawPending = true;
        // OR keeps the ruler request if any request in the batch needed it, even when later calls
        // pass false.
        _interactiveRedrawNeedsRulers |= redrawRulers;
        if (_interactiveRedrawTimer != null && !_interactiveRedrawTimer.IsEnabled)
        {
            _interactiveRedrawTimer.Start();
        }
    }

    private void InteractiveRedrawTimer_Tick(object? sender, EventArgs e)
    {
        if (!_interactiveRedrawPending)
        {
            _interactiveRedrawTimer.Stop();
            return;
        }

        // Flags are copied and cleared before RedrawCore, so requests made during the redraw set
        // them again and keep the timer running for one more frame.
        bool redrawRulers = _interactiveRedrawNeedsRulers;
        _interactiveRedrawPending = false;
        _interactiveRedrawNeedsRulers = false;
        RedrawCore(redrawRulers);
        if (!_interactiveRedrawPending)
        {
            _interactiveRedrawTimer.Stop();
        }
    }

    private Rect GetPieceRenderBounds(IsoPiece piece)
    {
        if (piece == null) return Rect.Empty;
        // Piece bounds are cached per frame, so each piece computes them once even though
        // RedrawCore uses them for document size, culling and selection.
        if (_pieceRenderBoundsFrameCache.TryGetValue(piece, out Rect cached)) return cached;
        Rect bounds = piece.Bounds;
        _pieceRenderBoundsFrameCache[piece] = bounds;
        return bounds;
    }

    private void RedrawCore(bool redrawRulers)
    {
        // The bounds cache is cleared at the start of each frame, so pieces moved since the last
        // frame report fresh bounds.
        _pieceRenderBoundsFrameCache.Clear();
        CutCanvas.Children.Clear();
        // Both pool indexes restart at zero because the canvas was just cleared.
        _pieceNameVisualPoolIndex = 0;
        _m31LabelVisualPoolIndex = 0;
        DrawPlacementArea();
        DrawZoomWindowOverlay();
        if (_doc != null)
        {
            // The visible world rectangle is widened by 80 so pieces just outside the view are
            // still drawn and do not pop in while panning.
            Rect visibleRect = GetVisibleWorldRect(80);
            Rect documentBounds = Rect.Empty;
            // With 8 or more parked pieces a hash set is rebuilt each frame for constant-time
            // lookups; with fewer, a linear Contains on the list is used.
            HashSet<IsoPiece>? parkingShelfFrameSet = _parkingShelfPieces.Count >= 8 ? _parkingShelfFrameIndex : null;
            if (parkingShelfFrameSet != null) { _parkingShelfFrameIndex.Clear(); for (int parkingIndex = 0; parkingIndex < _parkingShelfPieces.Count; parkingIndex++) _parkingShelfFrameIndex.Add(_parkingShelfPieces[parkingIndex]); }
            int drawPieceCount = _doc.Pieces.Count;
            for (int drawIndex = 0; drawIndex < drawPieceCount; drawIndex++)
            {
                IsoPiece piece = _doc.Pieces[drawIndex];
                Rect pieceBounds = GetPieceRenderBounds(piece);
                // Document bounds include parked pieces too, because they are united before the
                // shelf check; the print bounds leave them out.
                if (!pieceBounds.IsEmpty)
                {
                    if (documentBounds.IsEmpty) documentBounds = pieceBounds;
                    else documentBounds.Union(pieceBounds);
                }
                if (parkingShelfFrameSet?.Contains(piece) == true) continue;
                if (parkingShelfFrameSet == null && _parkingShelfPieces.Contains(piece)) continue;
                // Culling applies only when both rectangles are non-empty, so a piece with no
                // bounds is always drawn.
                if (!visibleRect.IsEmpty && !pieceBounds.IsEmpty && !visibleRect.IntersectsWith(pieceBounds)) continue;
                DrawPiece(piece, pieceBounds);
            }
            // Overlays are added after the pieces, so later children of the canvas appear on top
            // of earlier ones.
            DrawCollisionAuthorityPiecePostOverlay862(visibleRect);
            DrawCollisionOverlapAreas839(visibleRect);
            DrawMeasureOverlay();
            DrawHoleBaseOverlay1073();
            DrawThrowDirectionOverlay();
            Rect? selectedBounds = _selectedEntity is IsoPiece selectedPiece ? GetPieceRenderBounds(selectedPiece) : null;
            UpdateSelectionText(selectedBounds);
            UpdateDocumentSizeText(documentBounds);
            if (_showNestingDebugPoints)
            {
                foreach (var item in _nestingDebugPoints)
                {
                    // Debug markers are placed in screen pixels, so their radius does not change
                    // with zoom; each ellipse is centred on its point.
                    var p = WorldToScreen(item.Position);
                    var ellipse = new Ellipse
                    {
                        Width = item.Radius * 2,
                        Height = item.Radius * 2,
                        Fill = item.Brush,
                        Stroke = Brushes.Black,
                        StrokeThickness = 0.5,
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ellipse, p.X - item.Radius);
                    Canvas.SetTop(ellipse, p.Y - item.Radius);
                    CutCanvas.Children.Add(ellipse);
                }
            }
            DrawCollisionDebugOverlay();
        }
        // Rulers are redrawn only when asked, since interactive frames that do not move the view
        // can skip them.
        if (redrawRulers)
        {
            DrawRulers();
        }
        // The watermark is added last so it sits above everything else on the canvas.
        DrawDemoWatermark();
    }
}
