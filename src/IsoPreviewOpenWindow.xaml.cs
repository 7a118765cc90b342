/*
 * Lists the cutting files of one folder, loads the selected file into an IsoDocument and draws it
 * on a canvas. Loading takes one of three routes: the HPGL/PLT parser and builder, the DXF import
 * service, or the ISO parser followed by scale detection. Selecting a file runs LoadPreview, then
 * SetPreviewScale, DrawPreview and the info text, and scale edits and the auto-scale button go
 * back through the same steps. _previewScale multiplies every coordinate, keys the bounds and
 * visual caches, and is exposed to the caller with the chosen path and the parsed document.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PriveVia.Core;
using PriveVia.Models;
using PriveVia.Services;
using Path = System.IO.Path;

namespace PriveVia;

public partial class IsoPreviewOpenWindow : Window
{
    /// <summary>
    /// Created once and frozen, so every label TextBlock can share it as its background.
    /// </summary>
    private static readonly SolidColorBrush PreviewLabelBackgroundBrush = CreatePreviewLabelBackgroundBrush();

    /// <summary>
    /// Only files with these extensions are listed by LoadFolder. Path.GetExtension keeps the
    /// leading dot, and the comparer makes ".ISO" match. LoadPreview sends only .plt/.hpgl/.hpg and
    /// .dxf to their own loaders, so .txt, .gcode, .nc, .cut and .gbr all go to the ISO parser.
    /// </summary>
    private static readonly HashSet<string> PreviewFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".iso",
        ".gbr",
        ".cut",
        ".nc",
        ".txt",
        ".gcode",
        ".plt",
        ".hpgl",
        ".hpg",
        ".dxf"
    };

    private readonly AppSettings _settings;
    /// <summary>
    /// One parser instance is reused for every ISO load. LoadPreview copies its two import flags
    /// from settings before each LoadIso call.
    /// </summary>
    private readonly MelteLorParser _previewParser = new();
    private string _currentFolder = string.Empty;
    private IsoDocument? _previewDoc;
    /// <summary>
    /// Path of the most recently requested preview. The HPGL loader compares it between stages, and
    /// TakeSelectedPreviewDocument hands the document over only when the path matches it.
    /// </summary>
    private string? _currentPreviewPath;
    /// <summary>
    /// Factor that multiplies every file coordinate, after the piece offset is added, in bounds,
    /// drawing and the reported size. The public SelectedImportScale properties expose it.
    /// </summary>
    private double _previewScale = 1d;
    private string _previewScaleSource = "default";
    /// <summary>
    /// Set only while code writes the scale box text, so the box's own change handlers skip it and
    /// do not treat it as a manual entry.
    /// </summary>
    private bool _updatingScaleBox;
    /// <summary>
    /// True only for the duration of the reload started by AutoScale_Click. It makes
    /// ResolveIsoImportScalePolicy1071 ignore the configured scale mode.
    /// </summary>
    private bool _forceAutoScaleForNextLoad;
    private bool _previewScaleDeclared;
    /// <summary>
    /// Document-level bounds cache keyed on the document reference and the import scale. It starts
    /// with a null document, so the first GetDocumentBounds call always computes.
    /// </summary>
    private double _boundsCacheScale = double.NaN;
    private Rect _boundsCache = Rect.Empty;
    private IsoDocument? _boundsCacheDocument;
    /// <summary>
    /// Per-piece bounds filled by GetDocumentBounds. The reference comparer keys pieces by
    /// identity, whatever equality IsoPiece defines.
    /// </summary>
    private readonly Dictionary<IsoPiece, Rect> _pieceBoundsCache = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// DrawPreview returns without touching the canvas when the document reference, scale, canvas
    /// size and label flag all match these stored values.
    /// </summary>
    private bool _previewVisualCacheValid;
    private IsoDocument? _previewVisualCacheDocument;
    private double _previewVisualCacheScale = double.NaN;
    private double _previewVisualCacheWidth = double.NaN;
    private double _previewVisualCacheHeight = double.NaN;
    private bool _previewVisualCacheShowLabels;
    /// <summary>
    /// Shape pools indexed by draw order. Each draw restarts its index at zero and reuses the
    /// element at that slot, and the pools only grow.
    /// </summary>
    private readonly List<Polyline> _previewContourVisualPool = new();
    private readonly List<Line> _previewInternalSegmentVisualPool = new();
    private readonly List<TextBlock> _previewPieceNameVisualPool = new();
    private readonly List<Ellipse> _previewHoleVisualPool = new();
    private readonly List<Polyline> _previewNotchVisualPool = new();
    private readonly List<TextBlock> _previewLabelVisualPool = new();

    public IsoPreviewOpenWindow(AppSettings settings, string initialFolder, string? titleOverride = null)
    {
        // InitializeComponent must run first, because every later line touches named controls.
        InitializeComponent();
        _settings = settings;
        LocalizationService.ApplyToWindow(this);

        if (!string.IsNullOrWhiteSpace(titleOverride))
            Title = titleOverride;

        // A non-positive default from settings falls back to 1. SetScaleBoxText raises
        // _updatingScaleBox while writing, so the box change does not come back as a manual scale.
        _previewScale = _settings.DefaultImportScale > 0 ? _settings.DefaultImportScale : 1d;
        SetScaleBoxText(_previewScale);
        UpdateScaleInfoText();

        // A blank or missing folder falls back to the user's Documents folder.
        var startFolder = !string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder)
            ? initialFolder
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        // Runs last so the list is filled with the preview controls already reset.
        LoadFolder(startFolder);
    }

    /// <summary>
    /// Full path of the selected list item. It is null after each folder load, and the caller reads
    /// it after the dialog closes with true.
    /// </summary>
    public string? SelectedFileName { get; private set; }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // The file picker is used to choose a folder. Its first filter lists the same extensions
        // as PreviewFileExtensions.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "ISO/CUT/NC/GBR/HPGL/PLT/DXF|*.iso;*.cut;*.nc;*.txt;*.gcode;*.gbr;*.plt;*.hpgl;*.hpg;*.dxf|Tutti i file|*.*",
            InitialDirectory = Directory.Exists(_currentFolder) ? _currentFolder : "",
            CheckFileExists = true
        };

        if (dlg.ShowDialog(this) != true)
            return;

        // GetDirectoryName returns null only for a root path, and the current folder is then kept.
        var folder = Path.GetDirectoryName(dlg.FileName) ?? _currentFolder;
        LoadFolder(folder);

        // LoadFolder replaced the items, so the match is searched in the new list. Setting
        // SelectedItem raises SelectionChanged, which loads the preview. A file picked through the
        // all-files filter with another extension has no item, so only the folder changes.
        var item = FilesList.Items.OfType<IsoFileItem>()
            .FirstOrDefault(x => string.Equals(x.Path, dlg.FileName, StringComparison.OrdinalIgnoreCase));

        if (item != null)
            FilesList.SelectedItem = item;
    }

    private void LoadFolder(string folder)
    {
        _currentFolder = folder;
        FolderBox.Text = folder;

        // Lists the top level only, keeping files whose extension is in the set, sorted by file
        // name case-insensitively in the current culture.
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
            .Where(path => PreviewFileExtensions.Contains(Path.GetExtension(path)))
            .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new IsoFileItem { Path = f })
            .ToList();

        FilesList.ItemsSource = files;
        // Clears every trace of the previous selection. The Open button stays disabled until a
        // list item is chosen.
        SelectedFileName = null;
        _previewDoc = null;
        _currentPreviewPath = null;
        OpenButton.IsEnabled = false;
        SelectedFileText.Text = string.Empty;
        PreviewCanvas.Children.Clear();
        InfoText.Text = files.Count == 0 ? "Nessun file ISO/GBR/HPGL/PLT/DXF trovato in questa cartella." : "Seleziona un file per vedere l'anteprima.";
    }

    private void FilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem becomes null when the items are replaced, and that case returns without
        // touching the preview.
        if (FilesList.SelectedItem is not IsoFileItem item)
            return;

        SelectedFileName = item.Path;
        SelectedFileText.Text = item.Path;
        OpenButton.IsEnabled = true;
        LoadPreview(item.Path);
    }

    private void FilesList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click accepts only once a file is selected. Otherwise the window stays open.
        if (SelectedFileName != null)
            Accept();
    }

    private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A real size change misses the visual cache, because width and height are part of its
        // key, and the drawing is refitted.
        DrawPreview();
    }

    private void PreviewScaleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The scale box can raise SelectionChanged while the window is still being built, so
        // changes made before the window has loaded are ignored.
        if (_updatingScaleBox || !IsLoaded)
            return;

        ApplyManualPreviewScale897();
    }

    private void PreviewScaleBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        if (_updatingScaleBox)
            return;

        // Applies typed text when the user leaves the box, the same way as picking an item.
        ApplyManualPreviewScale897();
    }

    private void PreviewScaleBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
            return;

        ApplyManualPreviewScale897();
        // Marks Enter as handled so the key event is not routed further once the scale is applied.
        e.Handled = true;
    }

    private void AutoScale_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentPreviewPath))
            return;

        // The flag is reset in finally, so a failed reload cannot leave the mode override active.
        // Only the ISO route reads it, because the DXF and HPGL routes set their scale from the
        // file.
        _forceAutoScaleForNextLoad = true;
        try
        {
            LoadPreview(_currentPreviewPath);
        }
        finally
        {
            _forceAutoScaleForNextLoad = false;
        }
    }

    private void ApplyManualPreviewScale897()
    {
        // Comma decimals are accepted, for example "2,5" gives 2.5. Zero, negative or unparsable
        // text only shows an error, and the current scale stays unchanged.
        if (!TryParseScale897(GetScaleBoxText(), out var manualScale) || manualScale <= 0d)
        {
            PreviewScaleInfoText.Text = "Scala non valida";
            return;
        }

        // The box is not rewritten, so the user's text stays as typed. The scale is marked
        // undeclared with a localized "manual" source.
        SetPreviewScale(manualScale, false, LocalizationService.T("manuale"), false);
        // A changed scale misses the visual cache, so the canvas is redrawn.
        DrawPreview();

        if (!string.IsNullOrWhiteSpace(_currentPreviewPath))
            UpdatePreviewInfo(_currentPreviewPath);
    }

    private void SetPreviewScale(double scale, bool declared, string source, bool updateBox = true)
    {
        // Any scale that is non-positive, NaN or infinite becomes 1, so later divisions and bounds
        // always get a positive factor.
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale))
            scale = 1d;

        _previewScale = scale;
        _previewScaleDeclared = declared;
        _previewScaleSource = string.IsNullOrWhiteSpace(source) ? "default" : source;

        if (updateBox)
            SetScaleBoxText(scale);

        UpdateScaleInfoText();
    }

    private void SetScaleBoxText(double scale)
    {
        _updatingScaleBox = true;
        try
        {
            // Written invariantly with up to three decimals, for example 25.4 gives "25.4" and 1/3
            // gives "0.333". The finally block clears the guard even if the setter throws.
            PreviewScaleBox.Text = scale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
        finally
        {
            _updatingScaleBox = false;
        }
    }

    private string GetScaleBoxText()
    {
        // Prefers the content of the selected ComboBoxItem, because during SelectionChanged the
        // box's Text can still hold the previous value.
        if (PreviewScaleBox.SelectedItem is ComboBoxItem item && item.Content != null)
            return Convert.ToString(item.Content, System.Globalization.CultureInfo.InvariantCulture) ?? PreviewScaleBox.Text;

        return PreviewScaleBox.Text;
    }

    private void UpdateScaleInfoText()
    {
        var declared = _previewScaleDeclared ? _previewScaleSource : _previewScaleSource;
        // Shows the scale with up to three decimals, followed by its source in parentheses.
        PreviewScaleInfoText.Text = $"scala={_previewScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} ({declared})";
    }

    private void UpdatePreviewInfo(string path)
    {
        // With no loaded document the info line is left as it is.
        if (_previewDoc is null)
            return;

        var pieceCount = _previewDoc.Pieces.Count;
        var holeCount = 0;
        var notchCount = 0;
        var labelCount = 0;
        // Adds up the holes, M19 notches and M31 labels of all pieces for the summary.
        for (var pieceIndex = 0; pieceIndex < pieceCount; pieceIndex++)
        {
            var piece = _previewDoc.Pieces[pieceIndex];
            holeCount += piece.Holes.Count;
            notchCount += piece.Notches.Count;
            labelCount += piece.Labels.Count;
        }

        // The size is measured at the current import scale, so it follows manual scale changes.
        // Only contour points count, so a document without any valid contour point reports that
        // the size is not available.
        var bounds = GetDocumentBounds(_previewDoc, _previewScale);
        var size = bounds.IsEmpty
            ? "dimensioni non disponibili"
            : $"ingombro effettivo {bounds.Width.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} x {bounds.Height.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} mm";

        InfoText.Text =
            $"{Path.GetFileName(path)}   |   scala: {_previewScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} ({_previewScaleSource})   |   pezzi: {pieceCount}   |   fori: {holeCount}   |   tacche M19: {notchCount}   |   M31: {labelCount}   |   {size}";
    }

    private (double Scale, bool Declared, string Source) NormalizeG70ScaleIfLikelyCentiInch853(IsoDocument? doc, (double Scale, bool Declared, string Source) scaleInfo)
    {
        // Each guard returns the input unchanged. The correction applies only to a declared scale
        // whose source mentions G70 and whose value is within 0.001 of 25.4.
        if (doc == null)
            return scaleInfo;
        if (!scaleInfo.Declared || string.IsNullOrWhiteSpace(scaleInfo.Source))
            return scaleInfo;
        if (scaleInfo.Source.IndexOf("G70", StringComparison.OrdinalIgnoreCase) < 0)
            return scaleInfo;
        if (Math.Abs(scaleInfo.Scale - 25.4d) > 0.001d)
            return scaleInfo;

        // Measures the unscaled extent. This replaces the bounds cache with a scale-1 entry, which
        // the next draw recomputes at the real scale.
        var raw = GetDocumentBounds(doc, 1.0d);
        if (raw.IsEmpty)
            return scaleInfo;

        var width = Math.Abs(raw.Width);
        var height = Math.Abs(raw.Height);
        // Compares the two readings of the units. For example, a raw extent of 40000 x 20000 gives
        // 1,016,000 mm as inches, which fails the sanity limit, and 10160 x 5080 mm as hundredths
        // of an inch, which passes both range checks. With a raw width of 2000, the inch reading
        // is only 50800, so the declared scale is kept.
        var inUnit = Math.Max(width * 25.4d, height * 25.4d);
        var inCentiInch = Math.Max(width * 0.254d, height * 0.254d);
        var smallCentiInch = Math.Min(width * 0.254d, height * 0.254d);
        if (inUnit > 100000d && inCentiInch >= 500d && inCentiInch <= 30000d && smallCentiInch >= 100d)
            return (0.254d, true, "G70 centesimi di pollice");

        return scaleInfo;
    }

    private void LoadPreview(string path)
    {
        try
        {
            // Recorded before any loading, so HPGL stage checks and TakeSelectedPreviewDocument
            // see the newest request even when a load fails.
            _currentPreviewPath = path;

            if (IsHpglPreviewPath948(path))
            {
                LoadHpglPreview948(path);
                return;
            }

            if (string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase))
            {
                LoadDxfPreview1090(path);
                return;
            }

            // The pen and label flags are copied on every load, so option changes apply to the
            // next file previewed.
            _previewParser.ImportPenD1D2 = _settings.ImportPenD1D2;
            _previewParser.ImportLabelsM31 = _settings.ImportLabelsM31;
            // LoadIso also returns the raw text, which the detector scans for a declared scale.
            _previewDoc = _previewParser.LoadIso(path, out var content);
            var detectedScale = ImportScaleDetector.DetectText(content);
            var effectiveScaleInfo = ResolveIsoImportScalePolicy1071(detectedScale);
            // The G70 correction runs only on a declared scale. Fallback scales chosen by the
            // policy skip it.
            if (effectiveScaleInfo.Declared)
                effectiveScaleInfo = NormalizeG70ScaleIfLikelyCentiInch853(_previewDoc, effectiveScaleInfo);
            // The new document is a new reference, so DrawPreview cannot reuse the previous
            // drawing.
            SetPreviewScale(effectiveScaleInfo.Scale, effectiveScaleInfo.Declared, effectiveScaleInfo.Source);

            DrawPreview();
            UpdatePreviewInfo(path);
        }
        catch (Exception ex)
        {
            _previewDoc = null;
            PreviewCanvas.Children.Clear();
            InfoText.Text = string.Format(LocalizationService.T("Anteprima non disponibile: {0}"), LocalizationService.T(ex.Message));
        }
    }

    private void LoadDxfPreview1090(string path)
    {
        // With DXF import disabled the document is cleared, so TakeSelectedPreviewDocument returns
        // null for this file.
        if (!_settings.DxfImportEnabled)
        {
            _previewDoc = null;
            PreviewCanvas.Children.Clear();
            InfoText.Text = LocalizationService.T("File DXF selezionato. Abilita l'import DXF nelle Opzioni per aprirlo.");
            return;
        }

        var importService = new DxfImportService(_settings);
        var result = importService.Load(path);
        _previewDoc = result.Document;
        // The DXF result supplies the scale in millimeters per unit, whether units were declared,
        // and the text used as the source.
        SetPreviewScale(result.MillimetersPerUnit, result.UnitsDeclared, result.UnitDescription);
        DrawPreview();

        // Lists unsupported entity names separated by commas, or a localized "none" when there are
        // none.
        var unsupported = result.UnsupportedEntities.Length == 0
            ? LocalizationService.T("nessuna")
            : string.Join(",", result.UnsupportedEntities);

        // The format string is localized first, then filled with numbers written invariantly.
        InfoText.Text = string.Format(
            LocalizationService.T("{0} | DXF 2D | scala: {1} mm/unità | pezzi: {2} | chiusi: {3} | aperti: {4} | interni: {5} | fori: {6} | non gestiti: {7}"),
            Path.GetFileName(path),
            result.MillimetersPerUnit.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture),
            result.Document.Pieces.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            result.ClosedPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            result.OpenPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            result.InternalPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            result.HoleCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            unsupported);
    }

    private static bool IsHpglPreviewPath948(string path)
    {
        // GetExtension returns an empty string when there is no extension, and the null-coalescing
        // covers a null result. Lower-casing makes the comparison case-insensitive.
        var extension = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;

        return extension == ".plt" ||
               extension == ".hpgl" ||
               extension == ".hpg";
    }

    private void LoadHpglPreview948(string path)
    {
        // Experimental HPGL import is gated by settings. When it is off, the document is cleared
        // and only a message is shown.
        if (!_settings.HpglImportExperimentalEnabled)
        {
            _previewDoc = null;
            PreviewCanvas.Children.Clear();
            InfoText.Text = "File HPGL/PLT selezionato. Abilita l'import HPGL/PLT nelle Opzioni per importarlo.";
            return;
        }

        // The stopwatch and starting memory measure the whole load. Each stage below logs elapsed
        // time to the profiler file.
        var profilerPath = GetHpglPreviewProfilerPath1018(path);
        var total = System.Diagnostics.Stopwatch.StartNew();
        var memoryBefore = GC.GetTotalMemory(false);
        WriteHpglPreviewProfiler1018(profilerPath, "BEGIN file=" + path + ", bytes=" + SafeGetFileLength1018(path).ToString(System.Globalization.CultureInfo.InvariantCulture) + ", memory=" + memoryBefore.ToString(System.Globalization.CultureInfo.InvariantCulture));

        try
        {
            ShowHpglPreviewStage1018("Analisi file HPGL…", profilerPath, "RAW-SCAN START", total);

            // This scan reads the whole file on its own, separately from the parser's read, and
            // only feeds the profiler log.
            var rawStats = ReadHpglRawStats1018(path);
            WriteHpglPreviewProfiler1018(profilerPath, "RAW-SCAN END elapsedMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", chars=" + rawStats.CharCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", commands=" + rawStats.CommandCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", PU=" + rawStats.PuCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", PD=" + rawStats.PdCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", LB=" + rawStats.LbCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", LT=" + rawStats.LtCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

            ShowHpglPreviewStage1018("Parsing HPGL…", profilerPath, "PARSE START", total);
            var parseStarted = total.ElapsedMilliseconds;
            var options = HpglExperimentalImportOptions.FromSettings(_settings);
            var parser = new HpglExperimentalParser();
            // The file is parsed into raw paths, and the builder then turns those paths into
            // pieces, holes, notches and internal segments.
            var parseResult = parser.ParseFile(path, options, _settings);
            WriteHpglPreviewProfiler1018(profilerPath, "PARSE END stageMs=" + (total.ElapsedMilliseconds - parseStarted).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", rawPaths=" + parseResult.Paths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", scale=" + parseResult.ScaleMmPerUnit.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));

            ShowHpglPreviewStage1018("Interpretazione pezzi HPGL…", profilerPath, "BUILD START", total);
            var buildStarted = total.ElapsedMilliseconds;
            var builder = new HpglExperimentalDocumentBuilder();
            var buildResult = builder.Build(parseResult, options);
            WriteHpglPreviewProfiler1018(profilerPath, "BUILD END stageMs=" + (total.ElapsedMilliseconds - buildStarted).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", pieces=" + buildResult.Document.Pieces.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", rawPaths=" + buildResult.RawPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", internalPaths=" + buildResult.InternalSegmentPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", holes=" + buildResult.HoleCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", notches=" + buildResult.NotchCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // ShowHpglPreviewStage1018 lets the dispatcher run queued work, so input handled
            // meanwhile can start another LoadPreview. If the current path changed, this older
            // load stops before overwriting the newer preview.
            if (!string.Equals(_currentPreviewPath, path, StringComparison.OrdinalIgnoreCase))
                return;

            _previewDoc = buildResult.Document;
            // The import scale is fixed at 1, and the file's mm-per-unit value appears only in the
            // source text. The built document is therefore measured and drawn at its coordinates
            // as they stand.
            SetPreviewScale(1.0d, true, "HPGL " + parseResult.ScaleMmPerUnit.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) + " mm/unità");

            ShowHpglPreviewStage1018("Calcolo ingombro anteprima…", profilerPath, "BOUNDS START", total);
            // Checked again after every stage that pumps the dispatcher, for the same reason as
            // above.
            if (!string.Equals(_currentPreviewPath, path, StringComparison.OrdinalIgnoreCase))
                return;
            var boundsStarted = total.ElapsedMilliseconds;
            var previewBounds = GetDocumentBounds(_previewDoc, _previewScale);
            WriteHpglPreviewProfiler1018(profilerPath, "BOUNDS END stageMs=" + (total.ElapsedMilliseconds - boundsStarted).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", empty=" + previewBounds.IsEmpty.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", width=" + (previewBounds.IsEmpty ? 0d : previewBounds.Width).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                ", height=" + (previewBounds.IsEmpty ? 0d : previewBounds.Height).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));

            ShowHpglPreviewStage1018("Disegno anteprima HPGL…", profilerPath, "DRAW START", total);
            if (!string.Equals(_currentPreviewPath, path, StringComparison.OrdinalIgnoreCase))
                return;
            var drawStarted = total.ElapsedMilliseconds;
            DrawPreview();
            WriteHpglPreviewProfiler1018(profilerPath, "DRAW END stageMs=" + (total.ElapsedMilliseconds - drawStarted).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", canvasChildren=" + PreviewCanvas.Children.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // The final summary also shows where the profiler log was written.
            InfoText.Text = Path.GetFileName(path) +
                "   |   HPGL/PLT   |   scala file: " + parseResult.ScaleMmPerUnit.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture) + " mm/unità" +
                "   |   path: " + buildResult.RawPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "   |   pezzi: " + buildResult.Document.Pieces.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "   |   fori: " + buildResult.HoleCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "   |   tacche: " + buildResult.NotchCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "   |   linee interne: " + buildResult.InternalSegmentPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "   |   profiler: " + profilerPath;

            WriteHpglPreviewProfiler1018(profilerPath, "COMPLETE totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ", memoryDelta=" + (GC.GetTotalMemory(false) - memoryBefore).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            // Logs the failure with its stack trace, then rethrows so LoadPreview's handler clears
            // the preview and shows the message.
            WriteHpglPreviewProfiler1018(profilerPath, "ERROR totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", type=" + ex.GetType().FullName + ", message=" + ex.Message + ", stack=" + ex.StackTrace);
            throw;
        }
    }


    /// <summary>
    /// Counts from the raw text scan, used only in the profiler log.
    /// </summary>
    private readonly record struct HpglRawStats1018(
        long CharCount,
        int CommandCount,
        int PuCount,
        int PdCount,
        int LbCount,
        int LtCount);

    private static HpglRawStats1018 ReadHpglRawStats1018(string path)
    {
        // CharCount is the length of the decoded text, not the file size in bytes. CommandCount
        // counts semicolons.
        var text = File.ReadAllText(path);
        return new HpglRawStats1018(
            text.Length,
            CountChar1018(text, ';'),
            CountToken1018(text, "PU"),
            CountToken1018(text, "PD"),
            CountToken1018(text, "LB"),
            CountToken1018(text, "LT"));
    }

    private static int CountChar1018(string text, char value)
    {
        var count = 0;
        for (var i = 0; i < text.Length; i++)
            if (text[i] == value) count++;
        return count;
    }

    /// <summary>
    /// Counts non-overlapping, case-insensitive occurrences anywhere in the text, including inside
    /// label text or longer words. For example, "PU0,0;PD10,10;PU;" gives PU 2 and PD 1. The token
    /// must be non-empty, so the index always advances.
    /// </summary>
    private static int CountToken1018(string text, string token)
    {
        var count = 0;
        var index = 0;
        while ((index = text.IndexOf(token, index, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            index += token.Length;
        }

        return count;
    }

    private void ShowHpglPreviewStage1018(string text, string profilerPath, string logText, System.Diagnostics.Stopwatch total)
    {
        // Shows the stage text and logs elapsed time and managed memory.
        InfoText.Text = text;
        WriteHpglPreviewProfiler1018(profilerPath, logText + " totalMs=" + total.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", memory=" + GC.GetTotalMemory(false).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Invoking an empty action at ApplicationIdle waits until higher-priority queued work,
        // including rendering, has run. This makes the stage text appear before the long step that
        // follows.
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static string GetHpglPreviewProfilerPath1018(string sourcePath)
    {
        // One log per source file name, and repeated previews append to the same file.
        var fileName = "HPGL_PREVIEW_PROFILE_PATCH1018_" + Path.GetFileNameWithoutExtension(sourcePath) + ".txt";
        var candidates = new[]
        {
            @"C:\hpgl",
            Path.GetDirectoryName(sourcePath) ?? string.Empty,
            Path.GetTempPath()
        };

        // Tries the candidate folders in order. CreateDirectory also succeeds on a folder that
        // already exists, so the first candidate that does not throw is used. A blank source
        // directory is skipped, and the temp folder is the final fallback.
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            try
            {
                Directory.CreateDirectory(candidate);
                return Path.Combine(candidate, fileName);
            }
            catch
            {
            }
        }

        return Path.Combine(Path.GetTempPath(), fileName);
    }

    private static void WriteHpglPreviewProfiler1018(string path, string message)
    {
        try
        {
            // Each line is prefixed with a millisecond timestamp. Write errors are swallowed, so
            // profiling can never make a preview fail.
            File.AppendAllText(path, "[" + DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "] " + message + Environment.NewLine);
        }
        catch
        {
        }
    }

    private static long SafeGetFileLength1018(string path)
    {
        // -1 marks a length that could not be read, and the log shows it as is.
        try { return new FileInfo(path).Length; }
        catch { return -1L; }
    }

    private static SolidColorBrush CreatePreviewLabelBackgroundBrush()
    {
        // Black with alpha 110 out of 255, a partly transparent backing that keeps gold label text
        // readable over contours.
        var brush = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0));
        brush.Freeze();
        return brush;
    }

    private void DrawPreview()
    {
        // An absent or empty document clears the canvas and invalidates the cache, so the next
        // real document is always drawn.
        if (_previewDoc is null || _previewDoc.Pieces.Count == 0)
        {
            PreviewCanvas.Children.Clear();
            _previewVisualCacheValid = false;
            return;
        }

        // A canvas not yet laid out reports size 0. The floor of 10 keeps the fit arithmetic
        // working on a positive area.
        var w = Math.Max(10, PreviewCanvas.ActualWidth);
        var h = Math.Max(10, PreviewCanvas.ActualHeight);
        var showLabels = _settings.ShowLabelsM31;

        if (_previewVisualCacheValid &&
            ReferenceEquals(_previewVisualCacheDocument, _previewDoc) &&
            _previewVisualCacheScale.Equals(_previewScale) &&
            _previewVisualCacheWidth.Equals(w) &&
            _previewVisualCacheHeight.Equals(h) &&
            _previewVisualCacheShowLabels == showLabels)
        {
            return;
        }

        // The cache is invalidated before clearing, so an early return below leaves it invalid.
        _previewVisualCacheValid = false;
        PreviewCanvas.Children.Clear();

        var bounds = GetDocumentBounds(_previewDoc, _previewScale);
        // Degenerate bounds, such as a single point or a purely horizontal contour, leave the
        // canvas empty.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        const double margin = 30.0d;
        // Fits both axes within a 30 px margin on each side. For example, an 800x600 canvas with
        // bounds of 1000x500 gives min(740/1000, 540/500) = 0.74. The 0.001 floor keeps the factor
        // positive when the canvas is smaller than its margins.
        var scale = Math.Min((w - margin * 2) / bounds.Width, (h - margin * 2) / bounds.Height);
        scale = Math.Max(0.001, scale);
        var transform = new PreviewTransform(bounds, scale, h, margin, _previewScale);

        var contourVisualIndex = 0;
        var internalSegmentVisualIndex = 0;
        var pieceNameVisualIndex = 0;
        var holeVisualIndex = 0;
        var notchVisualIndex = 0;
        var labelVisualIndex = 0;
        var pieceCount = _previewDoc.Pieces.Count;

        for (var pieceIndex = 0; pieceIndex < pieceCount; pieceIndex++)
        {
            var piece = _previewDoc.Pieces[pieceIndex];
            // Each helper advances its own pool index, so pool slots are used in draw order. The
            // order also sets the z-order: contours first, labels on top.
            DrawPieceContour(piece, transform, ref contourVisualIndex, ref pieceNameVisualIndex);
            DrawPieceInternalSegments(piece, transform, ref internalSegmentVisualIndex);
            DrawPieceHoles(piece, transform, scale, ref holeVisualIndex);
            DrawPieceNotches(piece, transform, scale, ref notchVisualIndex);
            DrawPieceLabels(piece, transform, ref labelVisualIndex);
        }

        // The key is stored only after a complete draw, so a later identical request can skip all
        // canvas work.
        _previewVisualCacheDocument = _previewDoc;
        _previewVisualCacheScale = _previewScale;
        _previewVisualCacheWidth = w;
        _previewVisualCacheHeight = h;
        _previewVisualCacheShowLabels = showLabels;
        _previewVisualCacheValid = true;
    }

    private void DrawPieceInternalSegments(IsoPiece piece, PreviewTransform transform, ref int visualIndex)
    {
        for (var i = 0; i < piece.Segments.Count; i++)
        {
            var seg = piece.Segments[i];
            // A segment with a NaN or infinite endpoint is skipped entirely.
            if (!IsValidPoint(seg.A) || !IsValidPoint(seg.B))
                continue;

            var p1 = transform.Map(seg.A, piece);
            var p2 = transform.Map(seg.B, piece);
            var line = GetPreviewInternalSegmentVisual(visualIndex++);
            line.X1 = p1.X;
            line.Y1 = p1.Y;
            line.X2 = p2.X;
            line.Y2 = p2.Y;
            PreviewCanvas.Children.Add(line);
        }
    }

    private void DrawPieceContour(IsoPiece piece, PreviewTransform transform, ref int contourVisualIndex, ref int pieceNameVisualIndex)
    {
        Polyline? currentPoly = null;

        for (var i = 0; i < piece.Contour.Count; i++)
        {
            var p = piece.Contour[i];
            // An invalid point breaks the contour into separate runs. For example, A, B, NaN, C, D
            // draws two polylines, A-B and C-D. The last point is not joined back to the first.
            if (!IsValidPoint(p))
            {
                currentPoly = null;
                continue;
            }

            if (currentPoly == null)
            {
                currentPoly = GetPreviewContourVisual(contourVisualIndex++);
                // A reused polyline still holds the points of an earlier draw, so they are cleared
                // before new points are added.
                currentPoly.Points.Clear();
                PreviewCanvas.Children.Add(currentPoly);
            }

            currentPoly.Points.Add(transform.Map(p, piece));
        }

        // The piece name is centered on the piece's scaled bounds. MapScaled is used because those
        // bounds already include the offset and the import scale.
        var pieceBounds = GetPieceBounds(piece, _previewScale);
        if (!pieceBounds.IsEmpty)
        {
            var txt = GetPreviewPieceNameVisual(pieceNameVisualIndex++);
            txt.Text = piece.Name;

            var textCenter = transform.MapScaled(
                pieceBounds.Left + pieceBounds.Width / 2.0d,
                pieceBounds.Top + pieceBounds.Height / 2.0d);

            // Measuring with unlimited space gives the natural text size, which is needed to
            // center the text before layout has run.
            txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(txt, textCenter.X - txt.DesiredSize.Width / 2.0d);
            Canvas.SetTop(txt, textCenter.Y - txt.DesiredSize.Height / 2.0d);
            PreviewCanvas.Children.Add(txt);
        }
    }

    private void DrawPieceHoles(IsoPiece piece, PreviewTransform transform, double scale, ref int holeVisualIndex)
    {
        var holeCount = piece.Holes.Count;
        for (var holeIndex = 0; holeIndex < holeCount; holeIndex++)
        {
            var hole = piece.Holes[holeIndex];
            if (!IsValidPoint(hole.Center))
                continue;

            var p = transform.Map(hole.Center, piece);
            // Converts the hole diameter to a screen radius, clamped to 2.5 to 8 px. For example,
            // a diameter of 5 with scale 1 and fit 0.74 gives 1.85, which is raised to 2.5.
            var r = Math.Max(2.5, Math.Min(8.0d, hole.Diameter * _previewScale * scale / 2.0d));
            var ellipse = GetPreviewHoleVisual(holeVisualIndex++);
            ellipse.Width = r * 2.0d;
            ellipse.Height = r * 2.0d;
            Canvas.SetLeft(ellipse, p.X - r);
            Canvas.SetTop(ellipse, p.Y - r);
            PreviewCanvas.Children.Add(ellipse);
        }
    }

    private void DrawPieceNotches(IsoPiece piece, PreviewTransform transform, double scale, ref int notchVisualIndex)
    {
        var notchCount = piece.Notches.Count;
        for (var notchIndex = 0; notchIndex < notchCount; notchIndex++)
        {
            var notch = piece.Notches[notchIndex];
            if (!IsValidPoint(notch.Position))
                continue;

            var p = transform.Map(notch.Position, piece);

            var poly = GetPreviewNotchVisual(notchVisualIndex++);
            poly.Points.Clear();

            IsoPoint endP;
            // A valid explicit end point is used as given. Otherwise the end is projected from the
            // angle and size, forward for slits and internal notches and backward for the others.
            if (notch.EndPosition != null && IsValidPoint(notch.EndPosition))
            {
                endP = notch.EndPosition;
            }
            else
            {
                var angRad = notch.AngleDeg * Math.PI / 180.0d;
                var dir = notch.Type == NotchType.Slit || notch.IsInternal ? 1.0d : -1.0d;
                endP = new IsoPoint(
                    notch.Position.X + Math.Cos(angRad) * notch.Size * dir,
                    notch.Position.Y + Math.Sin(angRad) * notch.Size * dir);
            }

            var pEnd = transform.Map(endP, piece);
            var dx = pEnd.X - p.X;
            var dy = pEnd.Y - p.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);

            // Screen lengths under 8 px are stretched to 8 in the same direction. For example, a
            // length of 4 gives an extension factor of 2.
            if (len > 0.000001d && len < 8.0d)
            {
                var ext = 8.0d / len;
                pEnd = new Point(p.X + dx * ext, p.Y + dy * ext);
                dx = pEnd.X - p.X;
                dy = pEnd.Y - p.Y;
                len = 8.0d;
            }

            // A Notch1 is drawn as a V: two base points offset perpendicular by half the notch
            // width, clamped to 6 to 16 px, with the tip at the end point.
            if (notch.Type == NotchType.Notch1 && len > 0.000001d)
            {
                var nx = -dy / len;
                var ny = dx / len;
                var pwPx = Math.Max(6.0d, Math.Min(16.0d, notch.Width * _previewScale * scale));
                poly.Points.Add(new Point(p.X + nx * pwPx / 2.0d, p.Y + ny * pwPx / 2.0d));
                poly.Points.Add(pEnd);
                poly.Points.Add(new Point(p.X - nx * pwPx / 2.0d, p.Y - ny * pwPx / 2.0d));
            }
            else if (len > 0.000001d)
            {
                poly.Points.Add(p);
                poly.Points.Add(pEnd);
            }
            else
            {
                // A zero-length notch still shows as a 5 px horizontal tick at its position.
                poly.Points.Add(new Point(p.X - 2.5, p.Y));
                poly.Points.Add(new Point(p.X + 2.5, p.Y));
            }

            PreviewCanvas.Children.Add(poly);
        }
    }

    private void DrawPieceLabels(IsoPiece piece, PreviewTransform transform, ref int labelVisualIndex)
    {
        // The label setting is also part of the visual cache key, so toggling it causes a redraw.
        if (!_settings.ShowLabelsM31 || piece.Labels.Count == 0)
            return;

        var labelCount = piece.Labels.Count;
        for (var labelIndex = 0; labelIndex < labelCount; labelIndex++)
        {
            var label = piece.Labels[labelIndex];
            // Labels with blank text or an invalid position are skipped and do not use a pool
            // slot.
            if (string.IsNullOrWhiteSpace(label.Text) || !IsValidPoint(label.Position))
                continue;

            var p = transform.Map(label.Position, piece);
            var txt = GetPreviewLabelVisual(labelVisualIndex++);
            txt.Text = label.Text;

            txt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(txt, p.X - txt.DesiredSize.Width / 2.0d);
            Canvas.SetTop(txt, p.Y - txt.DesiredSize.Height / 2.0d);
            PreviewCanvas.Children.Add(txt);
        }
    }

    private Polyline GetPreviewContourVisual(int index)
    {
        // Indices arrive in the order 0, 1, 2 and so on within each draw, so a missing slot is
        // always the next one, and appending keeps the index and the list position aligned. The
        // same applies to every pool getter below.
        if (index < _previewContourVisualPool.Count)
            return _previewContourVisualPool[index];

        var poly = new Polyline
        {
            Stroke = Brushes.WhiteSmoke,
            StrokeThickness = 1.2,
            Fill = Brushes.Transparent
        };

        _previewContourVisualPool.Add(poly);
        return poly;
    }

    private Line GetPreviewInternalSegmentVisual(int index)
    {
        if (index < _previewInternalSegmentVisualPool.Count)
            return _previewInternalSegmentVisualPool[index];

        // Internal lines are dimmer and thinner than contours and ignore hit testing.
        var line = new Line
        {
            Stroke = Brushes.LightGray,
            StrokeThickness = 0.9,
            Opacity = 0.8,
            IsHitTestVisible = false
        };

        _previewInternalSegmentVisualPool.Add(line);
        return line;
    }

    private TextBlock GetPreviewPieceNameVisual(int index)
    {
        if (index < _previewPieceNameVisualPool.Count)
            return _previewPieceNameVisualPool[index];

        var txt = new TextBlock
        {
            Foreground = Brushes.LightSkyBlue,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false
        };

        _previewPieceNameVisualPool.Add(txt);
        return txt;
    }

    private Ellipse GetPreviewHoleVisual(int index)
    {
        if (index < _previewHoleVisualPool.Count)
            return _previewHoleVisualPool[index];

        var ellipse = new Ellipse
        {
            Stroke = Brushes.DeepSkyBlue,
            StrokeThickness = 1.2,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false
        };

        _previewHoleVisualPool.Add(ellipse);
        return ellipse;
    }

    private Polyline GetPreviewNotchVisual(int index)
    {
        if (index < _previewNotchVisualPool.Count)
            return _previewNotchVisualPool[index];

        var poly = new Polyline
        {
            Stroke = Brushes.Orange,
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };

        _previewNotchVisualPool.Add(poly);
        return poly;
    }

    private TextBlock GetPreviewLabelVisual(int index)
    {
        if (index < _previewLabelVisualPool.Count)
            return _previewLabelVisualPool[index];

        var txt = new TextBlock
        {
            Foreground = Brushes.Gold,
            FontSize = 10,
            Background = PreviewLabelBackgroundBrush,
            Padding = new Thickness(2, 0, 2, 0),
            IsHitTestVisible = false
        };

        _previewLabelVisualPool.Add(txt);
        return txt;
    }

    /// <summary>
    /// Maps millimeter coordinates, already offset and scaled, onto canvas pixels. X is shifted by
    /// the left bound, scaled and offset by the margin. Y is flipped so that larger values appear
    /// higher. For example, with bounds starting at 0,0, a fit of 0.74, a height of 600 and a
    /// margin of 30, the point (100, 50) maps to (104, 533).
    /// </summary>
    private readonly struct PreviewTransform
    {
        private readonly Rect _bounds;
        private readonly double _canvasScale;
        private readonly double _canvasHeight;
        private readonly double _margin;
        private readonly double _importScale;

        public PreviewTransform(Rect bounds, double canvasScale, double canvasHeight, double margin, double importScale)
        {
            _bounds = bounds;
            _canvasScale = canvasScale;
            _canvasHeight = canvasHeight;
            _margin = margin;
            _importScale = importScale;
        }

        public Point MapScaled(double x, double y)
        {
            var rx = (x - _bounds.Left) * _canvasScale + _margin;
            var ry = _canvasHeight - ((y - _bounds.Top) * _canvasScale + _margin);
            return new Point(rx, ry);
        }

        public Point Map(IsoPoint point, IsoPiece piece)
        {
            // Uses the same offset-then-scale formula as the bounds methods, so drawn shapes line
            // up with the computed bounds.
            var absX = (point.X + piece.OffsetX) * _importScale;
            var absY = (point.Y + piece.OffsetY) * _importScale;
            return MapScaled(absX, absY);
        }
    }

    private Rect GetDocumentBounds(IsoDocument doc, double importScale)
    {
        // Returns the cached result when both the document reference and the scale match.
        if (ReferenceEquals(_boundsCacheDocument, doc) && _boundsCacheScale.Equals(importScale))
            return _boundsCache;

        var any = false;
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        // Clearing the piece cache here keeps it tied to the document being measured, so pieces
        // from an earlier document drop out.
        _pieceBoundsCache.Clear();

        var pieceCount = doc.Pieces.Count;
        for (var pieceIndex = 0; pieceIndex < pieceCount; pieceIndex++)
        {
            var piece = doc.Pieces[pieceIndex];
            var offsetX = piece.OffsetX;
            var offsetY = piece.OffsetY;
            var pieceAny = false;
            var pieceMinX = double.PositiveInfinity;
            var pieceMinY = double.PositiveInfinity;
            var pieceMaxX = double.NegativeInfinity;
            var pieceMaxY = double.NegativeInfinity;
            var contourCount = piece.Contour.Count;
            // Only contour points count. Holes, notches, labels and internal segments never widen
            // the bounds.
            for (var contourIndex = 0; contourIndex < contourCount; contourIndex++)
            {
                var p = piece.Contour[contourIndex];
                if (!IsValidPoint(p))
                    continue;

                var px = (p.X + offsetX) * importScale;
                var py = (p.Y + offsetY) * importScale;
                if (px < minX) minX = px;
                if (py < minY) minY = py;
                if (px > maxX) maxX = px;
                if (py > maxY) maxY = py;
                if (px < pieceMinX) pieceMinX = px;
                if (py < pieceMinY) pieceMinY = py;
                if (px > pieceMaxX) pieceMaxX = px;
                if (py > pieceMaxY) pieceMaxY = py;
                any = true;
                pieceAny = true;
            }

            // A piece with no valid contour point gets Rect.Empty, which hides its name in
            // DrawPieceContour.
            _pieceBoundsCache[piece] = pieceAny
                ? new Rect(new Point(pieceMinX, pieceMinY), new Point(pieceMaxX, pieceMaxY))
                : Rect.Empty;
        }

        _boundsCacheDocument = doc;
        _boundsCacheScale = importScale;
        // The Rect is built from its min and max corners, so Top holds the smallest Y, which
        // PreviewTransform relies on.
        _boundsCache = any
            ? new Rect(new Point(minX, minY), new Point(maxX, maxY))
            : Rect.Empty;

        return _boundsCache;
    }

    private Rect GetPieceBounds(IsoPiece piece, double importScale)
    {
        // Only the scale is checked, since pieces are keyed by identity. A cache miss falls
        // through to the same computation for that single piece.
        if (_boundsCacheScale.Equals(importScale) && _pieceBoundsCache.TryGetValue(piece, out var cachedBounds))
            return cachedBounds;

        var any = false;
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var contourCount = piece.Contour.Count;

        for (var contourIndex = 0; contourIndex < contourCount; contourIndex++)
        {
            var p = piece.Contour[contourIndex];
            if (!IsValidPoint(p))
                continue;

            var px = (p.X + piece.OffsetX) * importScale;
            var py = (p.Y + piece.OffsetY) * importScale;
            minX = Math.Min(minX, px);
            minY = Math.Min(minY, py);
            maxX = Math.Max(maxX, px);
            maxY = Math.Max(maxY, py);
            any = true;
        }

        var result = any ? new Rect(new Point(minX, minY), new Point(maxX, maxY)) : Rect.Empty;
        _pieceBoundsCache[piece] = result;
        return result;
    }

    private static bool IsValidPoint(IsoPoint p)
    {
        // Rejects NaN and infinite coordinates. Every drawing and bounds loop skips such points.
        return !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        Accept();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog, so the following Close
        // applies to other ways of showing it.
        DialogResult = false;
        Close();
    }

    private void Accept()
    {
        // Accept does nothing without a selection, so DialogResult true always comes with a file
        // path.
        if (string.IsNullOrWhiteSpace(SelectedFileName))
            return;

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// List entry for one file. ToString returns the file name, so the list shows names while the
    /// item keeps the full path.
    /// </summary>
    private sealed class IsoFileItem
    {
        public string Path { get; init; } = string.Empty;
        public string Name => System.IO.Path.GetFileName(Path);
        public override string ToString() => Name;
    }

    public double SelectedImportScale
    {
        get
        {
            // Returns the current preview scale, including a manual entry, and 1 for a
            // non-positive value.
            if (_previewScale > 0) return _previewScale;
            return 1d;
        }
    }

    public bool SelectedImportScaleDeclared => _previewScaleDeclared;
    public string SelectedImportScaleSource => _previewScaleSource;
    public bool HasSelectedImportScale => _previewScale > 0;

    public IsoDocument? TakeSelectedPreviewDocument(string path)
    {
        // The document is handed over only if it belongs to the given path, compared
        // case-insensitively. The field is then cleared, so a second call returns null and the
        // next DrawPreview empties the canvas.
        if (_previewDoc == null ||
            string.IsNullOrWhiteSpace(_currentPreviewPath) ||
            !string.Equals(_currentPreviewPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var doc = _previewDoc;
        _previewDoc = null;
        return doc;
    }

    private (double Scale, bool Declared, string Source) ResolveIsoImportScalePolicy1071((double Scale, bool Declared, string Source) detectedScale)
    {
        var defaultScale = _settings.DefaultImportScale > 0 ? _settings.DefaultImportScale : 1d;

        // The auto-scale button bypasses the configured mode. It uses a declared scale when one is
        // found and the default otherwise.
        if (_forceAutoScaleForNextLoad)
        {
            if (!detectedScale.Declared)
                return (defaultScale, false, LocalizationService.T("scala predefinita di riserva"));

            return detectedScale;
        }

        // Modes are checked in order: ForceDefault and ChooseOnOpen both return the default. Any
        // other mode uses a declared scale when one is found, and falls back to the default
        // otherwise. For example, ForceDefault on a file that declares G70 still returns the
        // default.
        var mode = AppSettings.NormalizeIsoImportScaleMode(_settings.IsoImportScaleMode);
        if (string.Equals(mode, "ForceDefault", StringComparison.OrdinalIgnoreCase))
            return (defaultScale, false, LocalizationService.T("scala predefinita forzata"));

        if (string.Equals(mode, "ChooseOnOpen", StringComparison.OrdinalIgnoreCase))
            return (defaultScale, false, LocalizationService.T("scelta manuale: valore predefinito"));

        if (!detectedScale.Declared)
            return (defaultScale, false, LocalizationService.T("scala predefinita di riserva"));

        return detectedScale;
    }

    private static bool TryParseScale897(string text, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Commas become dots before invariant parsing, so "0,254" gives 0.254, but "1,000" becomes
        // "1.000" and parses as 1. NumberStyles.Float allows surrounding spaces, a sign and an
        // exponent, but no thousands separators.
        return double.TryParse(text.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
