/*
 * Code-behind for the main cutting-layout editor window. It keeps the loaded document, settings,
 * parser and exporter, view transform, selection, undo stacks, edit-mode flags, drag and throw
 * state, collision caches and auto-nesting progress in instance fields. The constructor fills
 * these fields before the XAML is built, then applies culture, licence state and saved settings to
 * the controls and starts the timers. View methods map world coordinates, where Y grows upward, to
 * screen pixels through `_scale`, `_panX` and `_panY`. The zoom helpers recompute the pan so that
 * a chosen world point lands on a chosen screen point. The manual-move helpers place a piece's
 * butterfly group at a position, test it, and restore it or step it back when the spot is invalid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PriveVia.Core;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed tuning limits. The names ending in Mm are in millimetres.
        /// </summary>
        private const double DuplicatePieceOffsetMm = 20.0;
        private const double KeyboardSlideMaxMm = 2000.0;
        private const int MaxUndoStates = 50;
        private const int MaxCollisionDebugOverlayItems = 40;
        private const int DebugCollisionMaxLogsTotal = 200;

        // Documento, impostazioni, parser/exporter.
        private IsoDocument? _doc;
        /// <summary>
        /// The same settings object is passed to OptionsWindow, so changes made in that dialog show
        /// up here without reloading.
        /// </summary>
        private AppSettings _settings;
        private MelteLorParser _parser;
        private MelteLorExporter _exporter;
        /// <summary>
        /// Both scales start at 1.0. The constructor then replaces them with the defaults from the
        /// settings.
        /// </summary>
        private double _importScale;
        private double _exportScale;

        // Vista: zoom, pan, ridisegno.
        private double _scale;
        /// <summary>
        /// Target for the animated zoom. ZoomAnimTick moves `_scale` 22% of the remaining gap on
        /// each tick. Going from 1.0 to 2.0, the ticks give 1.22, then 1.3916, and so on, until the
        /// gap is below 0.0001 and the value snaps to the target.
        /// </summary>
        private double _targetScale;
        /// <summary>
        /// Screen position, in pixels, of the world origin. `_panY` is the screen row where world Y
        /// = 0 falls, because world Y is negated on the way to the screen. The initial values are
        /// (60, 500).
        /// </summary>
        private double _panX;
        private double _panY;
        private bool _pan;
        private Point _lastMouse;
        /// <summary>
        /// Fires every 16 ms, about 60 ticks per second, to run ZoomAnimTick. That method stops the
        /// timer once the target is reached.
        /// </summary>
        private DispatcherTimer _zoomAnimTimer;
        /// <summary>
        /// Created at Render priority with a 16 ms interval. The pending flag and the rulers flag
        /// below record what the next tick of InteractiveRedrawTimer_Tick has to redraw.
        /// </summary>
        private DispatcherTimer _interactiveRedrawTimer;
        private bool _interactiveRedrawPending;
        private bool _interactiveRedrawNeedsRulers;
        /// <summary>
        /// Set by ZoomWindow_Click. The start and end points are screen positions that ZoomToWindow
        /// turns into a world rectangle.
        /// </summary>
        private bool _zoomWindowMode;
        private Point _zoomWindowStart;
        private Point _zoomWindowEnd;
        private System.Windows.Shapes.Rectangle? _zoomWindowVisual;
        /// <summary>
        /// Background-priority timer with a 75 ms interval that runs LogScrollTimer_Tick.
        /// </summary>
        private DispatcherTimer _logScrollTimer;
        private bool _logScrollPending;
        private BrushConverter _renderBrushConverter;
        /// <summary>
        /// Brush lookup keyed by string, compared case-insensitively, so "Red" and "red" share one
        /// entry.
        /// </summary>
        private Dictionary<string, Brush> _renderBrushCache;
        private Dictionary<IsoPiece, Rect> _pieceRenderBoundsFrameCache;
        /// <summary>
        /// Reusable TextBlocks for piece names, paired with an index into the pool. The M31 label
        /// pool below works the same way.
        /// </summary>
        private List<TextBlock> _pieceNameVisualPool;
        private int _pieceNameVisualPoolIndex;
        private List<TextBlock> _m31LabelVisualPool;
        private int _m31LabelVisualPoolIndex;
        /// <summary>
        /// Gold (255, 215, 0) with alpha 22 of 255, which is about 9% opaque, so the placement area
        /// is tinted without hiding the pieces inside it.
        /// </summary>
        private SolidColorBrush _placementFillBrush;
        private SolidColorBrush _placementStrokeBrush;
        private System.Windows.Shapes.Rectangle? _placementAreaVisual;
        private TextBlock? _placementAreaLabelVisual;
        /// <summary>
        /// NaN means "not measured yet". NaN never compares equal to anything, so any comparison
        /// against a real value reports a change until a real measurement is stored. The ruler
        /// cache fields use the same convention.
        /// </summary>
        private double _placementAreaLabelWidth;
        private double _placementAreaLabelHeight;
        private TextBlock? _demoWatermarkVisual;
        /// <summary>
        /// The ruler cache is keyed by scale, pan and ruler lengths. All of these start as NaN and
        /// the validity flag starts false.
        /// </summary>
        private bool _rulerVisualCacheValid;
        private double _rulerVisualCacheScale;
        private double _rulerVisualCachePanX;
        private double _rulerVisualCachePanY;
        private double _rulerVisualCacheTopWidth;
        private double _rulerVisualCacheLeftHeight;
        private bool _documentSizeStatusCacheValid;
        private bool _documentSizeStatusHasBounds;
        private Rect _documentSizeStatusBounds;
        private double _documentSizeStatusScale;
        /// <summary>
        /// Starts empty, so it cannot match a real language code on the first status update.
        /// </summary>
        private string _documentSizeStatusLanguage;
        /// <summary>
        /// Set while SyncLayerCheckBoxesFromSettings writes the boxes, so
        /// ApplyLayerCheckBoxesToSettings ignores the change events that this writing raises.
        /// </summary>
        private bool _syncingLayerCheckBoxes;
        private bool _syncingSnapPanel;
        /// <summary>
        /// Starts as "Original" with both side panels open. ApplyInterfaceLayout receives these
        /// values in the constructor.
        /// </summary>
        private string _activeInterfaceLayout;
        private bool _interfaceLeftPanelOpen;
        private bool _interfaceRightPanelOpen;

        // Selezione, undo/redo.
        private IsoPiece? _selectedPiece;
        /// <summary>
        /// Multi-selection set, kept alongside the single selected piece, entity and notch.
        /// </summary>
        private HashSet<IsoPiece> _selectedPieces;
        private object? _selectedEntity;
        private IsoNotch? _selectedNotch;
        /// <summary>
        /// Undo and redo hold whole IsoDocument instances. MaxUndoStates is the cap defined above.
        /// </summary>
        private Stack<IsoDocument> _undoStack;
        private Stack<IsoDocument> _redoStack;

        // Modalita' di modifica attivate dai comandi e completate dai click sul canvas.
        private EditorMode _currentMode;
        private bool _addNotchMode;
        private bool _markExistingVVertexMode;
        private bool _measureMode;
        private Point? _measureStart;
        private Point? _measureEnd;
        private System.Windows.Shapes.Line? _measureLineVisual;
        private System.Windows.Shapes.Ellipse? _measureStartDotVisual;
        private System.Windows.Shapes.Ellipse? _measureEndDotVisual;
        private TextBlock? _measureLabelVisual;
        private bool _splitPieceMode;
        private int? _splitStartIndex;
        private bool _disableSegmentMode;
        private bool _enableSegmentMode;
        private bool _disableSegmentRangeMode;
        private int? _rangeStartIndex;
        private bool _disableSegmentGuidedMode;
        private int? _guidedStartIndex;
        private int? _guidedEndIndex;
        private bool _reverseSegmentGuidedMode;
        private int? _reverseStartIndex;
        private int? _reverseEndIndex;
        private int _pendingReverseStartSeg;
        private int _pendingReverseEndSeg;
        private bool _waitingStartPoint;
        private bool _waitingHoleBasePoint;
        private Point? _holeBasePoint;
        private bool _loadingNotchPanel;
        private bool _hasPendingNotchValues;
        private NotchType _pendingNotchType;
        private double _pendingNotchSize;
        private double _pendingNotchWidth;
        private double _pendingNotchAngle;
        private bool _pendingNotchInternal;
        private bool _hpglSmartDisableInternalLineMode1016D;
        private bool _hpglMarkGrainlineMode1016D;
        private bool _hpglUnmarkGrainlineMode1016D;
        private bool _hpglExportIsoSimilarInternalLineMode1016E;
        private bool _hpglInternalLineToolsUiInstalled1016H;

        // Trascinamento, lancio col tasto destro, tastiera.
        private bool _dragPiece;
        private bool _pieceWasDragged;
        private bool _dragStartedInvalid;
        private double _dragStartOffsetX;
        private double _dragStartOffsetY;
        private double _dragLastGoodOffsetX;
        private double _dragLastGoodOffsetY;
        private bool _isRightMouseThrowing;
        private IsoPiece? _throwPiece;
        private Point _throwStartScreen;
        private Point _throwCurrentScreen;
        private bool _throwWillCollideSoon;
        private System.Windows.Shapes.Line? _throwDirectionLineVisual;
        private System.Windows.Shapes.Polygon? _throwDirectionArrowVisual;
        private bool _keyboardSlideInProgress;
        /// <summary>
        /// When the depth is above zero and the set is not null, CanManualMoveCurrentPosition takes
        /// the fast check against this set instead of the full group tests.
        /// </summary>
        private int _manualMoveCandidateScopeDepth852;
        private HashSet<IsoPiece>? _manualMoveCandidateSet852;

        // Collisioni: overlay, cache dei bounds, diagnostica.
        private HashSet<IsoPiece> _collisionVisualAuthorityPieces855;
        private List<(IsoPiece A, IsoPiece B)> _collisionVisualAuthorityPairs859;
        private Dictionary<string, string> _collisionVisualAuthorityPairReasons873;
        /// <summary>
        /// Nullable cache, active only inside a UseCollisionBoundsOperationCache893 scope. The
        /// depth counter sits next to it. Entries pair a version number with a bounds rectangle.
        /// </summary>
        private Dictionary<IsoPiece, (int Version, Rect Bounds)>? _collisionBoundsOperationCache893;
        private int _collisionBoundsOperationCacheDepth893;
        /// <summary>
        /// Bounds cache that outlives a single operation. The document field records which document
        /// its entries belong to. The hit and miss counters below are long values.
        /// </summary>
        private Dictionary<IsoPiece, (int, Rect)> _collisionBoundsPersistentCache898;
        private object? _collisionBoundsPersistentDocument898;
        private long _collisionBoundsCacheHits897;
        private long _collisionBoundsCacheMisses897;
        private int _collisionPerformanceDiagnosticDepth897;
        private int _collisionProbeDiagnosticsSuppressDepth850;
        /// <summary>
        /// Lock object paired with the collision debug list. The two limits at the top of the class
        /// cap the overlay items and the log count.
        /// </summary>
        private object _collisionDebugLock;
        private List<CollisionDebugInfo> _collisionDebugInfos;
        private Dictionary<string, int> _collisionDiagCounts;
        private int _collisionDiagTotal;

        // Appoggio materasso (pezzi non piazzati).
        private List<IsoPiece> _parkingShelfPieces;
        private HashSet<IsoPiece> _parkingShelfFrameIndex;

        // Nesting automatico.
        private bool _isAutoNesting;
        private bool _autoNestStopRequested;
        private bool _autoNestStoppedBecauseNoMoves;
        private bool _autoNestUiCallbacksEnabled;
        private bool _autoNestUiRefreshQueued;
        private bool _autoNestProgressRefreshQueued;
        private bool _autoNestUsePreseedPlacedPieces;
        private bool _autoNestExploreRandomVariants;
        private bool _finalMicroCompactDone;
        private bool _showNestingDebugPoints;
        private List<IsoPiece> _autoNestPlacedPieces;
        private List<IsoPiece> _autoNestUnplacedPieces;
        private List<IsoPiece> _autoNestPreseedPlacedPieces;
        private Dictionary<IsoPiece, PieceNestSnapshot>? _autoNestBaseSnapshot;
        private Dictionary<IsoPiece, PieceNestSnapshot>? _autoNestBestSnapshot;
        private int _autoNestBasePieceCount;
        private int _autoNestBestPieceCount;
        private double _autoNestBasePlacementWidth;
        private double _autoNestBasePlacementHeight;
        /// <summary>
        /// Starts at double.MaxValue, so any finite used length is smaller than it.
        /// </summary>
        private double _autoNestBestUsedLength;
        private int _autoNestProgressAttempt;
        private double _autoNestProgressConsumption;
        /// <summary>
        /// The attempt end starts at DateTime.MaxValue, meaning no per-attempt deadline is set. The
        /// two last-refresh times start at MinValue, so the first elapsed-time check sees a very
        /// large gap.
        /// </summary>
        private DateTime _autoNestEndTime;
        private DateTime _autoNestAttemptEndTime;
        private DateTime _lastAutoNestUiRefresh;
        private DateTime _lastAutoNestProgressRefresh;
        private int _lastAutoNestPlaced;
        private int _lastAutoNestUnplaced;
        private double _originalPlacementWidth;
        private double _originalPlacementHeight;
        private int _deterministicNestSeed;
        private int _nestingAttemptMode;
        private int _nestingAttemptSerial;
        private List<NestingDebugPoint> _nestingDebugPoints;
        private NestingProgressWindow? _nestingProgressWindow;

        // Nesting con pezzi bloccati (patch 909-943): fasi, tempi e log emessi una volta.
        private int _lockedOccupiedGateGenerated909;
        private int _lockedOccupiedGateInsidePruned909;
        private int _lockedOccupiedGateHardTested909;
        private int _lockedOccupiedGateChosen909;
        private bool _lockedLocalRepackNoCompactLogged910;
        private bool _lockedSkipHeavyRepairLogged912;
        private bool _lockedSuppressTrialUiRefresh912;
        private DateTime _lockedPostBestPhaseStart914;
        private bool _lockedPostBestTimeboxLogged914;
        private bool _lockedLargeFirstCompletionLogged915;
        private bool _lockedScalableFirstCompletionLogged916;
        private bool _lockedLargeTailCompletionLogged917;
        private bool _lockedLargeTailFullScanLogged918;
        private bool _lockedLargeDirectBuilderLogged919;
        private bool _lockedFirstCompleteOvertimeActive920;
        private bool _lockedFirstCompleteOvertimeLogged920;
        private bool _lockedFirstCompleteNoRestartLogged920;
        private bool _lockedSafetySeedFirstLogged921;
        private Dictionary<IsoPiece, PieceNestSnapshot> _lockedOriginalSeedSnapshots922;
        private bool _lockedOriginalSeedLogged922;
        private bool _lockedOriginalSeedFailedLogged922;
        private bool _lockedLargeAppendCompleteLogged923;
        private bool _lockedLargeAppendSuppressedLogged924;
        private bool _lockedLargeQualityContinuationLogged924;
        private bool _lockedLargeFreeSpaceContinuationLogged925;
        private bool _lockedLargeFreeSpaceNoSlotLogged925;
        private bool _lockedLargePassStallLogged926;
        private bool _lockedLargeWatchdogLogged926;
        private bool _lockedLargeColumnCompleteLogged927;
        private bool _lockedLargeColumnCompleteFailedLogged927;
        private bool _lockedLargeFastColumnFlushLogged928;
        private bool _lockedLargeFastColumnFlushFailedLogged928;
        private bool _lockedLargeApplyFirstCompleteLogged929;
        private bool _lockedLargeStopBestLogged929;
        private bool _lockedLargeContinueUntilTimeLogged930;
        private bool _lockedLargeTimeExpiredBestLogged930;
        /// <summary>
        /// Starts at double.MaxValue, so any real best length is below it.
        /// </summary>
        private double _lockedLargeBestLengthForHardAbort931;
        private bool _lockedLargePostBestHardAbortActive931;
        private bool _lockedLargePostBestHardAbortLogged931;
        private bool _lockedTimingTraceActive932;
        private int _lockedTimingTraceAttempt932;
        private bool _lockedLargeNoLateAttemptLogged933;
        private bool _lockedLargeUseGlobalTimeLogged933;
        private bool _lockedLargeFinalReserveLogged934;
        private bool _lockedLargeSafeCloseLogged935;
        private bool _lockedLargeInvalidPlateauLogged936;
        private bool _lockedSuppressLatePostBestLogs938;
        private bool _lockedCloseReasonLogged939;
        private int _lockedLargeInvalidPostBestStreak940;
        private int _lockedLargePlateauRecoveryGeneration940;
        private bool _lockedLargePlateauRecoveryLogged940;
        private bool _lockedLargePlateauRecoveryWindowLogged940;
        private bool _lockedSmallResidualCompletionLogged941;
        private bool _lockedSmallResidualCompletionSuccessLogged941;
        private bool _lockedResidualRelaxedFinishLogged942;
        private bool _lockedResidualRelaxedFinishSuccessLogged942;
        private bool _lockedUniversalFirstCompleteLogged943;
        private bool _lockedUniversalAppendFallbackLogged943;

        /// <summary>
        /// Collections, caches and sentinel values are assigned before InitializeComponent, so
        /// handlers raised while the XAML loads find them ready. The controls are configured after
        /// it, once they exist.
        /// </summary>
        public MainWindow()
        {
            _collisionDiagCounts = new Dictionary<string, int>();
            _collisionVisualAuthorityPieces855 = new HashSet<IsoPiece>();
            _collisionVisualAuthorityPairs859 = new List<(IsoPiece, IsoPiece)>();
            _collisionVisualAuthorityPairReasons873 = new Dictionary<string, string>();
            _collisionBoundsPersistentCache898 = new Dictionary<IsoPiece, (int, Rect)>();
            _activeInterfaceLayout = "Original";
            _interfaceLeftPanelOpen = true;
            _interfaceRightPanelOpen = true;
            _placementFillBrush = new SolidColorBrush(Color.FromArgb(22, 255, 215, 0));
            _placementStrokeBrush = Brushes.Gold;
            _pieceNameVisualPool = new List<TextBlock>();
            _m31LabelVisualPool = new List<TextBlock>();
            _placementAreaLabelWidth = double.NaN;
            _placementAreaLabelHeight = double.NaN;
            _rulerVisualCacheScale = double.NaN;
            _rulerVisualCachePanX = double.NaN;
            _rulerVisualCachePanY = double.NaN;
            _rulerVisualCacheTopWidth = double.NaN;
            _rulerVisualCacheLeftHeight = double.NaN;
            _documentSizeStatusLanguage = string.Empty;
            _parser = new MelteLorParser();
            _exporter = new MelteLorExporter();
            _renderBrushConverter = new BrushConverter();
            _renderBrushCache = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
            _selectedPieces = new HashSet<IsoPiece>();
            _scale = 1.0;
            _panX = 60.0;
            _panY = 500.0;
            _undoStack = new Stack<IsoDocument>();
            _redoStack = new Stack<IsoDocument>();
            _nestingDebugPoints = new List<NestingDebugPoint>();
            _collisionDebugLock = new object();
            _collisionDebugInfos = new List<CollisionDebugInfo>();
            _importScale = 1.0;
            _exportScale = 1.0;
            _settings = AppSettings.Load();
            _autoNestPlacedPieces = new List<IsoPiece>();
            _autoNestUnplacedPieces = new List<IsoPiece>();
            _parkingShelfPieces = new List<IsoPiece>();
            _parkingShelfFrameIndex = new HashSet<IsoPiece>();
            _pieceRenderBoundsFrameCache = new Dictionary<IsoPiece, Rect>();
            _autoNestBestUsedLength = double.MaxValue;
            _autoNestPreseedPlacedPieces = new List<IsoPiece>();
            _lastAutoNestUiRefresh = DateTime.MinValue;
            _lastAutoNestProgressRefresh = DateTime.MinValue;
            _autoNestAttemptEndTime = DateTime.MaxValue;
            _lockedPostBestPhaseStart914 = DateTime.MinValue;
            _lockedOriginalSeedSnapshots922 = new Dictionary<IsoPiece, PieceNestSnapshot>();
            _lockedLargeBestLengthForHardAbort931 = double.MaxValue;

            InitializeComponent();

            // Background priority lets log scrolling wait behind input and rendering.
            _logScrollTimer = new DispatcherTimer(DispatcherPriority.Background);
            _logScrollTimer.Interval = TimeSpan.FromMilliseconds(75);
            _logScrollTimer.Tick += LogScrollTimer_Tick;

            // The culture is applied first so the window text, and every LocalizationService.T
            // call below, use the saved language.
            LocalizationService.ApplyCulture(_settings.Language);
            LocalizationService.ApplyToWindow(this);

            // The activation button is shown only for a demo licence. The title and the first log
            // line also follow the licence state.
            LicenseState license = LicenseService.Load();
            ActivationButton.Visibility = license.IsDemo ? Visibility.Visible : Visibility.Collapsed;

            if (license.IsDemo)
            {
                Title = "PriveVia - DEMO";
                Log(LocalizationService.T("Licenza") + ": DEMO - " + LocalizationService.T("Export ISO disabilitato."));
            }
            else
            {
                Title = $"PriveVia - {LocalizationService.T("Licenza attiva")} ({license.Customer})";

                if (license.Expires.HasValue)
                {
                    // The expiry date is appended only when the licence has one, formatted
                    // day/month/year.
                    Title += $" - {LocalizationService.T("Scade il")} {license.Expires.Value:dd/MM/yyyy}";
                }

                Log(LocalizationService.T("Licenza") + ": " + LicenseService.GetLicenseStatusText());
            }

            _importScale = _settings.DefaultImportScale;
            _exportScale = _settings.DefaultExportScale;
            // Formatted with the invariant culture and up to three decimals, so 1.25 is shown as
            // "1.25" whatever the UI language. The export box shows the text from
            // GetSameAsImportExportText945 rather than a number.
            ImportScaleBox.Text = _importScale.ToString("0.###", CultureInfo.InvariantCulture);
            ExportScaleBox.Text = GetSameAsImportExportText945();

            // Aligns the animation target with the starting scale, so the first animation tick
            // does not move the view.
            _targetScale = _scale;
            _zoomAnimTimer = new DispatcherTimer();
            _zoomAnimTimer.Interval = TimeSpan.FromMilliseconds(16);
            _zoomAnimTimer.Tick += ZoomAnimTick;

            // Render priority with a 16 ms interval. Canvas resizes and wheel zooms are queued
            // through RequestInteractiveRedraw instead of redrawing at once.
            _interactiveRedrawTimer = new DispatcherTimer(DispatcherPriority.Render);
            _interactiveRedrawTimer.Interval = TimeSpan.FromMilliseconds(16);
            _interactiveRedrawTimer.Tick += InteractiveRedrawTimer_Tick;

            // These calls copy the loaded settings into the layer, snap and notch panels and set
            // up the layout before the first user action.
            SyncLayerCheckBoxesFromSettings();
            SyncSnapPanelFromSettings();
            SyncNotchPanelFromDefaultSettings();
            UpdateDebugUiVisibility831();
            UpdateDirectionLegendVisibility();
            UpdateUndoRedoUi();
            ApplyInterfaceLayout();

            // Deferred to Loaded priority, so it runs after the constructor has returned and the
            // window's elements are loaded.
            Dispatcher.BeginInvoke(new Action(InstallHpglInternalLineToolsUi1016F), DispatcherPriority.Loaded);

            Log(LocalizationService.T("PriveVia pronto. Apri un file .iso/.gbr/.cut/.nc/.txt/.plt/.hpgl/.dxf."));
        }

        /// <summary>
        /// Opens the options dialog on the shared settings object. Nothing is refreshed unless the
        /// dialog returns true.
        /// </summary>
        private void Options_Click(object sender, RoutedEventArgs e)
        {
            OptionsWindow options = new OptionsWindow(_settings)
            {
                Owner = this
            };

            if (options.ShowDialog() != true)
            {
                return;
            }

            // These number formats use the current culture, unlike the invariant format used in
            // the constructor.
            ImportScaleBox.Text = _settings.DefaultImportScale.ToString("0.###");
            ExportScaleBox.Text = GetSameAsImportExportText945();
            ShrinkXBox.Text = _settings.DefaultShrinkXPercent.ToString("0.###");
            ShrinkYBox.Text = _settings.DefaultShrinkYPercent.ToString("0.###");

            SyncLayerCheckBoxesFromSettings();
            SyncSnapPanelFromSettings();
            UpdateDebugUiVisibility831();

            // The notch panel is reset to the defaults only when no notch is selected, so a
            // selected notch's values stay in the panel.
            if (_selectedNotch == null)
            {
                SyncNotchPanelFromDefaultSettings();
            }

            ApplyInterfaceLayout();
            Redraw();
            UpdateDirectionLegendVisibility();
            Log("Opzioni aggiornate.");

            // Gives keyboard focus back to the canvas after the modal dialog closes.
            Keyboard.Focus(CutCanvas);
            CutCanvas.Focus();
        }

        /// <summary>
        /// Copies the ten layer flags from the settings into the checkboxes. It returns early when
        /// the first box does not exist yet.
        /// </summary>
        private void SyncLayerCheckBoxesFromSettings()
        {
            if (LayerProfilePointsBox == null)
            {
                return;
            }

            // The guard is cleared in finally, so an exception while writing a box cannot leave
            // ApplyLayerCheckBoxesToSettings ignoring changes from then on.
            _syncingLayerCheckBoxes = true;

            try
            {
                LayerProfilePointsBox.IsChecked = _settings.ShowProfilePoints;
                LayerNotchesBox.IsChecked = _settings.ShowNotches;
                LayerHolesBox.IsChecked = _settings.ShowHoles;
                LayerPieceNamesBox.IsChecked = _settings.ShowPieceNames;
                LayerLabelsM31Box.IsChecked = _settings.ShowLabelsM31;
                LayerDisabledSegmentsBox.IsChecked = _settings.ShowDisabledSegments;
                LayerCutDirectionBox.IsChecked = _settings.ShowCutDirectionArrows;
                LayerButterflyAxisBox.IsChecked = _settings.ShowButterflyAxis;
                LayerButterflyIconBox.IsChecked = _settings.ShowButterflyIcon;
                LayerLockedPieceIconBox.IsChecked = _settings.ShowLockedPieceIcon;
            }
            finally
            {
                _syncingLayerCheckBoxes = false;
            }
        }

        /// <summary>
        /// Reads all ten boxes back into the settings, saves them, then refreshes the direction
        /// legend and redraws. Writes made by SyncLayerCheckBoxesFromSettings are ignored, and so
        /// are calls made before the controls exist.
        /// </summary>
        private void ApplyLayerCheckBoxesToSettings()
        {
            if (_syncingLayerCheckBoxes)
            {
                return;
            }

            if (LayerProfilePointsBox == null)
            {
                return;
            }

            // `== true` turns an unchecked or indeterminate (null) box into false.
            _settings.ShowProfilePoints = LayerProfilePointsBox.IsChecked == true;
            _settings.ShowNotches = LayerNotchesBox.IsChecked == true;
            _settings.ShowHoles = LayerHolesBox.IsChecked == true;
            _settings.ShowPieceNames = LayerPieceNamesBox.IsChecked == true;
            _settings.ShowLabelsM31 = LayerLabelsM31Box.IsChecked == true;
            _settings.ShowDisabledSegments = LayerDisabledSegmentsBox.IsChecked == true;
            _settings.ShowCutDirectionArrows = LayerCutDirectionBox.IsChecked == true;
            _settings.ShowButterflyAxis = LayerButterflyAxisBox.IsChecked == true;
            _settings.ShowButterflyIcon = LayerButterflyIconBox.IsChecked == true;
            _settings.ShowLockedPieceIcon = LayerLockedPieceIconBox.IsChecked == true;

            _settings.Save();
            UpdateDirectionLegendVisibility();
            Redraw();
        }

        private void LayerCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            ApplyLayerCheckBoxesToSettings();
        }

        /// <summary>
        /// Ticks every layer box. The final call writes and saves all ten values once, whether or
        /// not any box actually changed.
        /// </summary>
        private void ShowAllLayers_Click(object sender, RoutedEventArgs e)
        {
            // Tutto acceso.
            LayerProfilePointsBox.IsChecked = true;
            LayerNotchesBox.IsChecked = true;
            LayerHolesBox.IsChecked = true;
            LayerPieceNamesBox.IsChecked = true;
            LayerLabelsM31Box.IsChecked = true;
            LayerDisabledSegmentsBox.IsChecked = true;
            LayerCutDirectionBox.IsChecked = true;
            LayerButterflyAxisBox.IsChecked = true;
            LayerButterflyIconBox.IsChecked = true;
            LayerLockedPieceIconBox.IsChecked = true;

            ApplyLayerCheckBoxesToSettings();
            Log("Layer: visualizzazione completa attiva.");
        }

        /// <summary>
        /// Each of the ten boxes is set explicitly, so the result is the same from any starting
        /// state.
        /// </summary>
        private void HideExtraLayers_Click(object sender, RoutedEventArgs e)
        {
            // Vista pulita: restano visibili solo NOTCH, HOLE e nomi pezzo.
            LayerProfilePointsBox.IsChecked = false;
            LayerNotchesBox.IsChecked = true;
            LayerHolesBox.IsChecked = true;
            LayerPieceNamesBox.IsChecked = true;
            LayerLabelsM31Box.IsChecked = false;
            LayerDisabledSegmentsBox.IsChecked = false;
            LayerCutDirectionBox.IsChecked = false;
            LayerButterflyAxisBox.IsChecked = false;
            LayerButterflyIconBox.IsChecked = false;
            LayerLockedPieceIconBox.IsChecked = false;

            ApplyLayerCheckBoxesToSettings();
            Log("Layer: vista pulita attiva.");
        }

        /// <summary>
        /// Closes all eight property expanders. Each Show*Panel handler calls this before opening
        /// its own expander, so only that one is left open.
        /// </summary>
        private void CollapseRightPanels()
        {
            // Usiamo la Expander list unica disegnata nel MainWindow.xaml.
            ScaleExpander.IsExpanded = false;
            LayersExpander.IsExpanded = false;
            SnapExpander.IsExpanded = false;
            NotchesExpander.IsExpanded = false;
            HolesExpander.IsExpanded = false;
            PieceExpander.IsExpanded = false;
            SegmentsExpander.IsExpanded = false;
            ToolsExpander.IsExpanded = false;
        }

        private void ShowScalePanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            ScaleExpander.IsExpanded = true;
        }

        private void ShowLayersPanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            LayersExpander.IsExpanded = true;
        }

        private void ShowSnapPanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            SnapExpander.IsExpanded = true;
        }

        private void ShowNotchesPanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            NotchesExpander.IsExpanded = true;
        }

        private void ShowHolesPanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            HolesExpander.IsExpanded = true;
        }

        private void ShowPiecePanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            PieceExpander.IsExpanded = true;
        }

        private void ShowSegmentsPanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            SegmentsExpander.IsExpanded = true;
        }

        private void ShowToolsPanel_Click(object sender, RoutedEventArgs e)
        {
            EnsureInterfacePropertiesPanelVisible();
            CollapseRightPanels();
            ToolsExpander.IsExpanded = true;
        }

        /// <summary>
        /// Fits a piece's bounds inside the canvas with a 40 px margin. For an 800×600 canvas and
        /// 200×100 bounds, the fit is min(720/200, 520/100) = 3.6.
        /// </summary>
        private void ZoomToPiece(IsoPiece piece)
        {
            Rect b = piece.Bounds;
            double margin = 40;
            double fit = Math.Min(
                (CutCanvas.ActualWidth - margin * 2) / b.Width,
                (CutCanvas.ActualHeight - margin * 2) / b.Height
            );

            _scale = Math.Clamp(fit, 0.02, 50.0);

            double cx = b.Left + b.Width / 2.0;
            double cy = b.Top + b.Height / 2.0;

            // The pan puts the bounds centre at the canvas centre. WorldToScreen(cx, cy) gives
            // (cx·s + panX, −cy·s + panY), so the Y term is added because world Y is flipped.
            _panX = CutCanvas.ActualWidth / 2 - cx * _scale;
            _panY = CutCanvas.ActualHeight / 2 + cy * _scale;

            Redraw();
        }

        /// <summary>
        /// Pans the view to centre a piece and keeps the current zoom. It does nothing for a null
        /// piece, a missing canvas, empty bounds, or a canvas that has not been laid out yet.
        /// </summary>
        private void CenterViewOnPiece(IsoPiece piece)
        {
            if (piece == null || CutCanvas == null)
            {
                return;
            }

            Rect bounds = piece.Bounds;

            if (bounds.IsEmpty)
            {
                return;
            }

            double viewW = CutCanvas.ActualWidth;
            double viewH = CutCanvas.ActualHeight;

            if (viewW <= 0 || viewH <= 0)
            {
                return;
            }

            // Solo pan, senza zoom.
            double cx = bounds.Left + bounds.Width / 2.0;
            double cy = bounds.Top + bounds.Height / 2.0;

            _panX = viewW / 2.0 - cx * _scale;
            _panY = viewH / 2.0 + cy * _scale;

            Redraw();
        }

        /// <summary>
        /// Zooms to a dragged screen rectangle. The corners can come in any order because they are
        /// sorted here.
        /// </summary>
        private void ZoomToWindow(Point a, Point b)
        {
            double left = Math.Min(a.X, b.X);
            double top = Math.Min(a.Y, b.Y);
            double right = Math.Max(a.X, b.X);
            double bottom = Math.Max(a.Y, b.Y);

            double w = right - left;
            double h = bottom - top;

            // A drag smaller than 10 px on either side is treated as a stray click and ignored.
            if (w < 10 || h < 10)
            {
                return;
            }

            Point p1 = ScreenToWorld(new Point(left, top));
            Point p2 = ScreenToWorld(new Point(right, bottom));

            // Sorting again after conversion is needed because the screen's top edge maps to the
            // larger world Y.
            double xMin = Math.Min(p1.X, p2.X);
            double xMax = Math.Max(p1.X, p2.X);
            double yMin = Math.Min(p1.Y, p2.Y);
            double yMax = Math.Max(p1.Y, p2.Y);

            double worldW = xMax - xMin;
            double worldH = yMax - yMin;

            if (worldW <= 0 || worldH <= 0)
            {
                return;
            }

            double margin = 30;

            double fit = Math.Min(
                (CutCanvas.ActualWidth - margin * 2) / worldW,
                (CutCanvas.ActualHeight - margin * 2) / worldH
            );

            _scale = Math.Clamp(fit, 0.02, 50.0);

            double cx = xMin + worldW / 2.0;
            double cy = yMin + worldH / 2.0;

            _panX = CutCanvas.ActualWidth / 2 - cx * _scale;
            _panY = CutCanvas.ActualHeight / 2 + cy * _scale;

            Redraw();
        }

        private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Point relativeToCanvas = e.GetPosition(CutCanvas);
            // Each wheel notch zooms by a fixed 12% around the cursor, whatever the size of the
            // delta. Marking the event handled stops it from also scrolling a parent.
            double factor = e.Delta > 0 ? 1.12 : 1.0 / 1.12;
            ZoomAroundScreenPoint(relativeToCanvas, factor);
            e.Handled = true;
        }

        // Finestra ridimensionata o pannello mostrato/nascosto: la striscia nuova va disegnata, righelli compresi.
        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RequestInteractiveRedraw(true);
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ZoomAroundScreenPoint(
                new Point(CutCanvas.ActualWidth / 2, CutCanvas.ActualHeight / 2),
                1.15
            );
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ZoomAroundScreenPoint(
                new Point(CutCanvas.ActualWidth / 2, CutCanvas.ActualHeight / 2),
                1.0 / 1.15
            );
        }

        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            ZoomToFit();
        }

        private void ZoomWindow_Click(object sender, RoutedEventArgs e)
        {
            _zoomWindowMode = true;
            Log("Zoom finestra attivo: trascina un rettangolo sul canvas.");
        }

        /// <summary>
        /// Zooms while keeping the world point under screenPoint fixed. With scale 1 and pan (60,
        /// 500), screen (160, 400) is world (100, 100). After factor 2, the pan becomes (−40, 600),
        /// and WorldToScreen(100, 100) again gives (160, 400).
        /// </summary>
        private void ZoomAroundScreenPoint(Point screenPoint, double factor)
        {
            // The world point must be read with the old scale, before `_scale` changes.
            Point before = ScreenToWorld(screenPoint);
            double newScale = Math.Clamp(_scale * factor, 0.02, 50.0);

            // At the 0.02 or 50 limit the clamped scale does not change, so no pan shift and no
            // redraw happen.
            if (Math.Abs(newScale - _scale) < 0.000001)
            {
                return;
            }

            _scale = newScale;
            _panX = screenPoint.X - before.X * _scale;
            _panY = screenPoint.Y + before.Y * _scale;

            // Lo zoom interattivo passa dalla coda di ridisegno interattiva.
            RequestInteractiveRedraw(true);
        }

        private void ZoomToFit()
        {
            TryZoomToFit();
        }

        /// <summary>
        /// Returns false when there is no document, the document has no pieces, or the union of
        /// piece bounds has zero width or height, for example when every piece lies on one
        /// horizontal line.
        /// </summary>
        private bool TryZoomToFit()
        {
            if (_doc == null || _doc.Pieces.Count == 0)
            {
                return false;
            }

            Rect bounds = Rect.Empty;

            foreach (IsoPiece piece in _doc.Pieces)
            {
                Rect pieceRect = piece.Bounds;

                if (!pieceRect.IsEmpty)
                {
                    // Union on Rect.Empty yields the other rectangle, so the first non-empty piece
                    // starts the total.
                    bounds.Union(pieceRect);
                }
            }

            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            ZoomToWorldRect(bounds, 40.0);
            return true;
        }

        /// <summary>
        /// Frames the placement area together with every piece not outside it, with a 55 px margin.
        /// Pieces outside the area are left out, so parked or stray pieces do not shrink the view.
        /// </summary>
        private void ZoomToCurrentPlacementResult()
        {
            if (_doc == null || CutCanvas == null)
            {
                return;
            }

            Rect bounds = Rect.Empty;
            Rect placementRect = GetPlacementAreaRect();

            // Il preset "Zoom tutto" deve considerare sempre la PLACEMENT AREA.
            if (!placementRect.IsEmpty && placementRect.Width > 0 && placementRect.Height > 0)
            {
                bounds = placementRect;
            }

            // Poi includiamo i pezzi che stanno nella placement area.
            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (PieceOutsidePlacementArea(piece))
                {
                    continue;
                }

                // Uses ComputePieceBoundsWorld, not the piece's Bounds property.
                Rect r = ComputePieceBoundsWorld(piece);

                if (r.IsEmpty || r.Width <= 0 || r.Height <= 0)
                {
                    continue;
                }

                if (bounds.IsEmpty)
                {
                    bounds = r;
                }
                else
                {
                    bounds.Union(r);
                }
            }

            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            ZoomToWorldRect(bounds, 55.0);

            Log(
PriveVia.Services.LocalizationService.T("Zoom tutto piazzato eseguito.")
);
        }

        /// <summary>
        /// Scales and centres the view on a world rectangle. It ignores an empty rectangle or one
        /// with zero width or height.
        /// </summary>
        private void ZoomToWorldRect(Rect worldRect, double margin)
        {
            if (worldRect.IsEmpty || worldRect.Width <= 0 || worldRect.Height <= 0)
            {
                return;
            }

            // The available size is at least 1 px, so a canvas smaller than twice the margin still
            // gives a positive fit before clamping.
            double available_w = Math.Max(1, CutCanvas.ActualWidth - margin * 2);
            double available_h = Math.Max(1, CutCanvas.ActualHeight - margin * 2);

            double fitX = available_w / worldRect.Width;
            double fitY = available_h / worldRect.Height;

            _scale = Math.Clamp(Math.Min(fitX, fitY), 0.02, 50.0);
            // Also moves the animation target, so a running ZoomAnimTick does not pull the scale
            // back toward an old target.
            _targetScale = _scale;

            double cx = worldRect.Left + worldRect.Width / 2.0;
            double cy = worldRect.Top + worldRect.Height / 2.0;

            double viewportCenterX = CutCanvas.ActualWidth / 2.0;
            double viewportCenterY = CutCanvas.ActualHeight / 2.0;

            // Importante:
            // il bounds è in coordinate world, non in coordinate schermo.
            // Pan = differenza fra centro viewport e centro bounds, dopo aver impostato _scale.
            _panX = viewportCenterX - cx * _scale;
            _panY = viewportCenterY + cy * _scale;

            Redraw();
        }

        /// <summary>
        /// Eases `_scale` toward `_targetScale`, closing 22% of the gap on each tick. Once the gap
        /// is below 0.0001 it sets the exact target, stops the timer and redraws one last time.
        /// </summary>
        private void ZoomAnimTick(object? sender, EventArgs e)
        {
            double delta = _targetScale - _scale;

            if (Math.Abs(delta) < 0.0001)
            {
                _scale = _targetScale;
                _zoomAnimTimer.Stop();
                Redraw();
                return;
            }

            _scale += delta * 0.22;
            Redraw();
        }

        /// <summary>
        /// World to screen: x·scale + panX, and −y·scale + panY. With scale 2 and pan (60, 500),
        /// world (10, 20) becomes screen (80, 460).
        /// </summary>
        private Point WorldToScreen(Point p)
        {
            return new Point(
                p.X * _scale + _panX,
                -p.Y * _scale + _panY
            );
        }

        /// <summary>
        /// Exact inverse of WorldToScreen. Screen (80, 460) with scale 2 and pan (60, 500) gives
        /// back world (10, 20).
        /// </summary>
        private Point ScreenToWorld(Point p)
        {
            return new Point(
                (p.X - _panX) / _scale,
                -(p.Y - _panY) / _scale
            );
        }

        private double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Union of the non-empty piece bounds in a document. It returns Rect.Empty when there are
        /// no pieces or every piece's bounds are empty.
        /// </summary>
        private Rect GetDocumentPiecesBounds(IsoDocument doc)
        {
            Rect bounds = Rect.Empty;

            foreach (IsoPiece piece in doc.Pieces)
            {
                Rect pieceRect = piece.Bounds;

                if (pieceRect.IsEmpty)
                {
                    continue;
                }

                if (bounds.IsEmpty)
                {
                    bounds = pieceRect;
                }
                else
                {
                    bounds.Union(pieceRect);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Gives a piece a name that does not clash, ignoring case, with any name already in the
        /// target document. A blank name becomes "Piece". Otherwise the name is trimmed. If "Front"
        /// and "Front_2" are taken, the result is "Front_3".
        /// </summary>
        private void MakeMergedPieceNameUnique(IsoPiece piece, IsoDocument targetDoc)
        {
            string baseName = string.IsNullOrWhiteSpace(piece.Name) ? "Piece" : piece.Name.Trim();

            if (!targetDoc.Pieces.Any(p => string.Equals(p.Name, baseName, StringComparison.OrdinalIgnoreCase)))
            {
                piece.Name = baseName;
                return;
            }

            string candidate;
            int index = 2;

            do
            {
                candidate = $"{baseName}_{index}";
                index++;
            }
            while (targetDoc.Pieces.Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)));

            piece.Name = candidate;
        }

        /// <summary>
        /// Checks the piece's current position. Inside a candidate scope it uses only the fast set
        /// check. Otherwise it rejects hard problems in the moving butterfly group, then rejects a
        /// breach of the exact manual buffer, a check that runs only when the buffer is above 0.001
        /// mm.
        /// </summary>
        private bool CanManualMoveCurrentPosition(IsoPiece piece)
        {
            if (piece == null)
            {
                return false;
            }

            if (_manualMoveCandidateScopeDepth852 > 0 && _manualMoveCandidateSet852 != null)
            {
                return CanManualMoveCurrentPositionFast852(piece, _manualMoveCandidateSet852);
            }

            if (MovingButterflyGroupHasManualHardProblem(piece))
            {
                return false;
            }

            double bufferMm = GetManualPlacementBufferMm();

            if (bufferMm > 0.001 && MovingButterflyGroupViolatesExactManualBuffer(piece, bufferMm))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Places the piece through RestoreButterflyMove at (x, y), then tests it. Nothing here
        /// moves it back, so the piece stays at (x, y) whether the result is true or false.
        /// </summary>
        private bool CanManualMoveToPosition(IsoPiece piece, double x, double y)
        {
            if (piece == null)
            {
                return false;
            }

            RestoreButterflyMove(piece, x, y);
            return CanManualMoveCurrentPosition(piece);
        }

        /// <summary>
        /// Final check after a manual move. It returns true for a null piece, or when there is no
        /// hard problem and no piece in the butterfly group has a collision after the collision
        /// refresh.
        /// </summary>
        private bool ValidateManualFinalAfterCollisionRefresh845(IsoPiece piece, double restoreX, double restoreY, string actionLabel)
        {
            if (piece == null)
            {
                return true;
            }

            // The collision-bounds operation cache is active for the whole check and is released
            // by the using block on both return paths.
            using (UseCollisionBoundsOperationCache893())
            {
                bool hardProblem =
                    !CanManualMoveCurrentPosition(piece)
                    || MovingPieceInsideCompositePiece(piece)
                    || MovingButterflyGroupOutsidePlacementAreaManualStrict(piece)
                    || MovingButterflyGroupViolatesExactManualBuffer(piece, GetManualPlacementBufferMm());

                if (!hardProblem)
                {
                    // Collisions are refreshed first, so the HasCollision flags read next describe
                    // the new position.
                    UpdateCollisionsAfterManualMove(piece);

                    bool groupHasCollision = GetButterflyMoveGroup(piece)
                        .Where(p => p != null)
                        .Any(p => p.HasCollision);

                    if (!groupHasCollision)
                    {
                        return true;
                    }
                }

                // On failure the group goes back to (restoreX, restoreY). Collisions are refreshed
                // again, a placement change is signalled, and a log line records the action label
                // and the piece name.
                RestoreButterflyMove(piece, restoreX, restoreY);
                UpdateCollisionsAfterManualMove(piece);
                OnPiecePlacementChanged();
                Log($"PATCH 848 MANUAL FINAL GATE: {actionLabel} ripristinato; piece={piece.Name}; reason=collisione-hard-post-overlay; overlay=authority.");
                return false;
            }
        }

        /// <summary>
        /// Places the piece at (x, y). If that spot is invalid, it steps away from (badX, badY)
        /// along the line between them, up to 200 times, and stops at the first valid spot. x and y
        /// are updated through ref to the spot tried last.
        /// </summary>
        private void ApplyManualFinalSafetyBackoff(IsoPiece piece, ref double x, ref double y, double badX, double badY, double stepMm)
        {
            if (piece == null)
            {
                return;
            }

            double dx = badX - x;
            double dy = badY - y;
            double length = Math.Sqrt(dx * dx + dy * dy);

            // When the two points coincide there is no direction to back off along, so the method
            // does nothing, not even place the piece.
            if (length <= 0.0001)
            {
                return;
            }

            double ux = dx / length;
            double uy = dy / length;
            // The step is clamped to 0.001–0.01 mm, so the retreat is at most 200 × 0.01 = 2 mm.
            // From (0, 0) with the bad point at (3, 4), the unit vector is (0.6, 0.8), so each
            // 0.01 step moves by (−0.006, −0.008).
            double step = Math.Max(0.001, Math.Min(0.01, stepMm));

            RestoreButterflyMove(piece, x, y);

            if (CanManualMoveCurrentPosition(piece))
            {
                return;
            }

            // If no step passes, the piece is left at the last position tried, and x and y hold
            // that position.
            for (int i = 0; i < 200; i++)
            {
                x -= ux * step;
                y -= uy * step;
                RestoreButterflyMove(piece, x, y);

                if (CanManualMoveCurrentPosition(piece))
                {
                    return;
                }
            }
        }
    }
}
